// Stand-in for nopCommerce: Nop.Services.Orders.IGiftCardService (gift card use on orders).
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

public partial interface IGiftCardService
{
    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}
