// Stand-in for nopCommerce: Nop.Services.Orders.RewardPointService (over the in-memory repository).
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Orders;

public partial class RewardPointService : IRewardPointService
{
    private readonly IRepository<RewardPointsHistory> _rewardPointsHistoryRepository;

    public RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository)
    {
        _rewardPointsHistoryRepository = rewardPointsHistoryRepository;
    }

    public virtual async Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryEntryId)
    {
        return await _rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryEntryId);
    }
}
