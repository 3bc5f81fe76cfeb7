// Stand-in for nopCommerce: Nop.Core.Domain.Orders.GiftCard (gift card entity).
namespace Nop.Core.Domain.Orders;

public partial class GiftCard : BaseEntity
{
}
