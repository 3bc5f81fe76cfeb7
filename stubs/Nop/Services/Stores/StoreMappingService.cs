// Stand-in for nopCommerce: Nop.Services.Stores.StoreMappingService (nothing maps entities to stores here, so an entity
// limited to stores is not available in any store).
using Nop.Core;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Stores;

public partial class StoreMappingService : IStoreMappingService
{
    public virtual Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
    {
        return Task.FromResult(entity != null && (storeId == 0 || !entity.LimitedToStores));
    }
}
