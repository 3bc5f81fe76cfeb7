// Stand-in for nopCommerce: Nop.Core.Domain.Directory.StateProvince (state/province entity).
namespace Nop.Core.Domain.Directory;

public partial class StateProvince : BaseEntity
{
    public string Name { get; set; }
}
