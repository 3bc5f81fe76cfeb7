// Stand-in for nopCommerce: Nop.Core.Domain.Orders.GiftCardUsageHistory (gift card use on an order).
namespace Nop.Core.Domain.Orders;

public partial class GiftCardUsageHistory : BaseEntity
{
    public int UsedWithOrderId { get; set; }
    public decimal UsedValue { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
