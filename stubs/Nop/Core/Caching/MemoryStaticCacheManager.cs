// Stand-in for nopCommerce: Nop.Core.Caching memory cache manager (in-process, honours CacheTime minutes).
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

public partial class MemoryStaticCacheManager : IStaticCacheManager
{
    private sealed record Entry(object Value, DateTime ExpiresUtc);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    protected virtual object CreateCacheKeyParameters(object parameter)
    {
        return parameter switch
        {
            null => "null",
            IEnumerable<int> ids => string.Join("_", ids),
            BaseEntity entity => entity.Id,
            decimal param => param.ToString(CultureInfo.InvariantCulture),
            _ => parameter
        };
    }

    public virtual CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        return cacheKey.Create(CreateCacheKeyParameters, cacheKeyParameters);
    }

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = PrepareKey(cacheKey, cacheKeyParameters);
        key.CacheTime = CacheKey.DefaultCacheTime;
        return key;
    }

    private bool TryGet<T>(CacheKey key, out T value)
    {
        value = default;
        if (!_entries.TryGetValue(key.Key, out var entry))
            return false;

        if (entry.ExpiresUtc <= DateTime.UtcNow)
        {
            _entries.TryRemove(new KeyValuePair<string, Entry>(key.Key, entry));
            return false;
        }

        if (entry.Value is not T typed)
            return false;

        value = typed;
        return true;
    }

    private void Store<T>(CacheKey key, T data)
    {
        if (data == null || key.CacheTime <= 0)
            return;

        _entries[key.Key] = new Entry(data, DateTime.UtcNow.AddMinutes(key.CacheTime));
    }

    public virtual async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (key.CacheTime <= 0)
            return await acquire();

        if (TryGet<T>(key, out var value))
            return value;

        var result = await acquire();
        Store(key, result);
        return result;
    }

    public virtual Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
    {
        return GetAsync(key, () => Task.FromResult(acquire()));
    }

    public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        Store(key, data);
        return Task.CompletedTask;
    }
}
