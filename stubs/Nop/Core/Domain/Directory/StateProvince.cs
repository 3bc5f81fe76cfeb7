// Stand-in for nopCommerce: Nop.Core.Domain.Directory.StateProvince (state/province entity).
namespace Nop.Core.Domain.Directory;

public partial class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}
