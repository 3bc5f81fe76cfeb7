// Stand-in for nopCommerce: Nop.Services.Stores.IStoreMappingService (entities limited to stores).
using Nop.Core;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Stores;

public partial interface IStoreMappingService
{
    /// <summary>Whether the entity may be used in the store: not limited to stores (nothing maps entities to stores here).</summary>
    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
}
