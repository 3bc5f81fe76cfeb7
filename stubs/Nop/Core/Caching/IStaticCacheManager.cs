// Stand-in for nopCommerce: Nop.Core.Caching.IStaticCacheManager (static cache between requests).
namespace Nop.Core.Caching;

public partial interface IStaticCacheManager : ICacheKeyService
{
    /// <summary>Gets the cached value, or acquires, caches and returns it.</summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    /// <summary>Gets the cached value, or acquires, caches and returns it.</summary>
    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

    /// <summary>Removes the value with the (prepared) key.</summary>
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>Adds or replaces the value under the key.</summary>
    Task SetAsync<T>(CacheKey key, T data);
}
