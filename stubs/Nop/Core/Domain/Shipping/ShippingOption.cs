// Stand-in for nopCommerce: Nop.Core.Domain.Shipping.ShippingOption (shipping option; stored as a customer attribute).
namespace Nop.Core.Domain.Shipping;

public partial class ShippingOption
{
    public string ShippingRateComputationMethodSystemName { get; set; }
    public decimal Rate { get; set; }
    public string Name { get; set; }
    public bool IsPickupInStore { get; set; }
}
