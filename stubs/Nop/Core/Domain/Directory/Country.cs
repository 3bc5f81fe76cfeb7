// Stand-in for nopCommerce: Nop.Core.Domain.Directory.Country (country entity).
namespace Nop.Core.Domain.Directory;

public partial class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}
