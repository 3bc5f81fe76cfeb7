// Stand-in for nopCommerce: Nop.Data repository, kept in memory (thread-safe; identifiers assigned on insert).
// The cache key functions are accepted and not used: there is no database to spare.
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data;

public partial class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly object _lock = new();
    private readonly List<TEntity> _entities = new();
    private int _lastId;

    public virtual IQueryable<TEntity> Table
    {
        get
        {
            lock (_lock)
                return _entities.ToList().AsQueryable();
        }
    }

    /// <summary>
    /// This stub ignores includeDeleted; nopCommerce's repository leaves out soft-deleted entities
    /// when it is false.
    /// </summary>
    public virtual Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true)
    {
        if (!id.HasValue || id.Value == 0)
            return Task.FromResult<TEntity>(null);

        lock (_lock)
            return Task.FromResult(_entities.FirstOrDefault(entity => entity.Id == id.Value));
    }

    public virtual Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
        Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true)
    {
        var query = Table;
        if (func != null)
            query = func(query);

        return Task.FromResult<IList<TEntity>>(query.ToList());
    }

    /// <summary>
    /// publishEvent is ignored in this stub; nopCommerce publishes inserted, updated and deleted
    /// entity events when it is true.
    /// </summary>
    public virtual Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        lock (_lock)
        {
            if (entity.Id <= 0)
                entity.Id = ++_lastId;
            else if (_entities.Any(e => e.Id == entity.Id))
                throw new InvalidOperationException($"{typeof(TEntity).Name} #{entity.Id} already exists.");
            else
                _lastId = Math.Max(_lastId, entity.Id);

            _entities.Add(entity);
        }

        return Task.CompletedTask;
    }

    public virtual Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        lock (_lock)
        {
            var index = _entities.FindIndex(e => e.Id == entity.Id);
            if (index < 0)
                throw new InvalidOperationException($"{typeof(TEntity).Name} #{entity.Id} does not exist.");

            _entities[index] = entity;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This stub always removes the entity; nopCommerce sets Deleted on soft-deletable entities and
    /// updates them instead.
    /// </summary>
    public virtual Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);

        lock (_lock)
            _entities.RemoveAll(e => e.Id == entity.Id);

        return Task.CompletedTask;
    }
}
