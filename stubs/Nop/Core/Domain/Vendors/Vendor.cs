// Stand-in for nopCommerce: Nop.Core.Domain.Vendors.Vendor (vendor entity; the plugin imports this namespace).
namespace Nop.Core.Domain.Vendors;

public partial class Vendor : BaseEntity
{
    public string Name { get; set; }
    public string Email { get; set; }
}
