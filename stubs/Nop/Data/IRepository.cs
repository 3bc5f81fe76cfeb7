// Stand-in for nopCommerce: Nop.Data.IRepository<TEntity> (entity repository).
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data;

public partial interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>Gets the entity with the identifier (null when absent).</summary>
    Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true);

    /// <summary>Gets the entities that the query function selects (all when it is null).</summary>
    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
        Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true);

    /// <summary>Inserts the entity and assigns its identifier.</summary>
    Task InsertAsync(TEntity entity, bool publishEvent = true);

    /// <summary>Replaces the stored entity with the same identifier.</summary>
    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    /// <summary>Deletes the entity with the same identifier.</summary>
    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    /// <summary>A snapshot of the stored entities.</summary>
    IQueryable<TEntity> Table { get; }
}
