// Stand-in for nopCommerce: Nop.Core.Domain.Shipping.ShippingStatus.
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    Delivered = 40
}
