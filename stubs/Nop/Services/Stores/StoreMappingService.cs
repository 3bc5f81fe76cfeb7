// Stand-in for nopCommerce: Nop.Services.Stores.StoreMappingService (mappings kept in memory; one instance per application).
using System.Collections.Concurrent;
using Nop.Core;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Stores;

public partial class StoreMappingService : IStoreMappingService
{
    private readonly ConcurrentDictionary<(string EntityName, int EntityId, int StoreId), bool> _mappings = new();

    public virtual Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (entity == null)
            return Task.FromResult(false);

        if (storeId == 0 || !entity.LimitedToStores)
            return Task.FromResult(true);

        return Task.FromResult(_mappings.ContainsKey((typeof(TEntity).Name, entity.Id, storeId)));
    }

    public virtual Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
    {
        ArgumentNullException.ThrowIfNull(entity);
        _mappings[(typeof(TEntity).Name, entity.Id, storeId)] = true;

        return Task.CompletedTask;
    }
}
