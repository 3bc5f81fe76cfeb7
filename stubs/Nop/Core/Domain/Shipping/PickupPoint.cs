// Stand-in for nopCommerce: Nop.Core.Domain.Shipping.PickupPoint (pickup point; stored as a customer attribute).
namespace Nop.Core.Domain.Shipping;

public partial class PickupPoint
{
    public string Name { get; set; }
    public string ProviderSystemName { get; set; }
    public decimal PickupFee { get; set; }
}
