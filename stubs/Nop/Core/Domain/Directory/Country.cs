// Stand-in for nopCommerce: Nop.Core.Domain.Directory.Country (country entity).
namespace Nop.Core.Domain.Directory;

public partial class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public string ThreeLetterIsoCode { get; set; }
    public bool AllowsBilling { get; set; }
    public bool AllowsShipping { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}
