// Stand-in for nopCommerce: Nop.Core.Domain.Attributes.BaseAttribute (base of attribute entities; the plugin imports this namespace).
namespace Nop.Core.Domain.Attributes;

public abstract partial class BaseAttribute : BaseEntity
{
    public string Name { get; set; }
    public bool IsRequired { get; set; }
    public int DisplayOrder { get; set; }
}
