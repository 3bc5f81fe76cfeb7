// Stand-in for nopCommerce: Nop.Core.Domain.Shipping.PickupPoint (pickup point; stored as a customer attribute).
namespace Nop.Core.Domain.Shipping;

public partial class PickupPoint
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string ProviderSystemName { get; set; }
    public string Address { get; set; }
    public string City { get; set; }
    public string StateAbbreviation { get; set; }
    public string CountryCode { get; set; }
    public string ZipPostalCode { get; set; }
    public decimal PickupFee { get; set; }
}
