// Stand-in for nopCommerce: Nop.Core.Caching memory cache manager (in-process, honours CacheTime minutes).
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

public partial class MemoryStaticCacheManager : IStaticCacheManager
{
    /// <summary>Short-term cache time in minutes.</summary>
    public const int ShortTermCacheTime = 3;

    private sealed record Entry(object Value, DateTime ExpiresUtc, IReadOnlyList<string> Prefixes);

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

    public virtual CacheKey PrepareKeyForShortTermCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var key = PrepareKey(cacheKey, cacheKeyParameters);
        key.CacheTime = ShortTermCacheTime;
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

        _entries[key.Key] = new Entry(data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes.ToList());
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

    public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        if (prefixParameters?.Length > 0)
            prefix = string.Format(prefix, prefixParameters.Select(CreateCacheKeyParameters).ToArray());

        foreach (var pair in _entries)
        {
            if (pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                pair.Value.Prefixes.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(pair);
        }

        return Task.CompletedTask;
    }

    public virtual Task ClearAsync()
    {
        _entries.Clear();
        return Task.CompletedTask;
    }
}
