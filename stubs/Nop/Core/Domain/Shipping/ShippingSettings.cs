// Stand-in for nopCommerce: Nop.Core.Domain.Shipping.ShippingSettings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Shipping;

public partial class ShippingSettings : ISettings
{
    public bool AllowPickupInStore { get; set; }
}
