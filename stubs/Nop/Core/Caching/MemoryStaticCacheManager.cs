// Stand-in for nopCommerce: Nop.Core.Caching memory cache manager (over ASP.NET Core's IMemoryCache, honours CacheTime minutes).
using System.Globalization;
using Microsoft.Extensions.Caching.Memory;

namespace Nop.Core.Caching;

public partial class MemoryStaticCacheManager : IStaticCacheManager
{
    private readonly IMemoryCache _memoryCache;

    public MemoryStaticCacheManager(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    protected virtual object CreateCacheKeyParameters(object parameter)
    {
        // Id lists are joined with underscores in this stub, whereas nopCommerce orders the ids
        // and hashes the joined list.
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
        // This stub always uses 60 minutes, whereas nopCommerce takes the default cache time from
        // its app settings.
        key.CacheTime = CacheKey.DefaultCacheTime;
        return key;
    }

    private void Store<T>(CacheKey key, T data)
    {
        if (data == null || key.CacheTime <= 0)
            return;

        _memoryCache.Set(key.Key, data, TimeSpan.FromMinutes(key.CacheTime));
    }

    public virtual async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (key.CacheTime <= 0)
            return await acquire();

        if (_memoryCache.TryGetValue(key.Key, out T value))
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
        _memoryCache.Remove(PrepareKey(cacheKey, cacheKeyParameters).Key);
        return Task.CompletedTask;
    }

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        Store(key, data);
        return Task.CompletedTask;
    }
}
