// Stand-in for nopCommerce: Nop.Core.Domain.Orders.GiftCard (gift card entity).
namespace Nop.Core.Domain.Orders;

public partial class GiftCard : BaseEntity
{
    public int? PurchasedWithOrderItemId { get; set; }
    public decimal Amount { get; set; }
    public bool IsGiftCardActivated { get; set; }
    public string GiftCardCouponCode { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
