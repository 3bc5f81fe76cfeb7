// Stand-in for nopCommerce: Nop.Core.Domain.Stores.IStoreMappingSupported (entities that can be limited to stores).
namespace Nop.Core.Domain.Stores;

public partial interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}
