// Stand-in for nopCommerce: Nop.Services.Orders.GiftCardService (over the in-memory repository).
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public partial class GiftCardService : IGiftCardService
{
    private readonly IRepository<GiftCardUsageHistory> _giftCardUsageHistoryRepository;

    public GiftCardService(IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository)
    {
        _giftCardUsageHistoryRepository = giftCardUsageHistoryRepository;
    }

    public virtual async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return await _giftCardUsageHistoryRepository.GetAllAsync(query => query
            .Where(history => history.UsedWithOrderId == order.Id)
            .OrderByDescending(history => history.CreatedOnUtc).ThenBy(history => history.Id));
    }
}
