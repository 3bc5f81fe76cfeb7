// Stand-in for nopCommerce: Nop.Core.Domain.Stores.Store (store entity).
namespace Nop.Core.Domain.Stores;

public partial class Store : BaseEntity
{
    public string Url { get; set; }
    public string Hosts { get; set; }
    public int DefaultLanguageId { get; set; }
    public int DisplayOrder { get; set; }
}
