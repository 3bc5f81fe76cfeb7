// Stand-in for nopCommerce: Nop.Core.BaseEntity (base class of all entities).
namespace Nop.Core;

public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
