// Stand-in for nopCommerce: Nop.Services.Orders.IRewardPointService (reward points history).
using Nop.Core.Domain.Customers;

namespace Nop.Services.Orders;

public partial interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId);
}
