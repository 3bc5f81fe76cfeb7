// Stand-in for nopCommerce: Nop.Core.Caching.CacheKey (cache key and cache time in minutes).
namespace Nop.Core.Caching;

public partial class CacheKey
{
    /// <summary>Default cache time in minutes.</summary>
    public const int DefaultCacheTime = 60;

    public CacheKey(string key)
    {
        Key = key;
    }

    /// <summary>Creates a new key with the key formatted with the given parameters.</summary>
    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var cacheKey = new CacheKey(Key) { CacheTime = CacheTime };

        if (!keyObjects.Any())
            return cacheKey;

        var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
        cacheKey.Key = string.Format(cacheKey.Key, parameters);

        return cacheKey;
    }

    public string Key { get; protected set; }

    /// <summary>Cache time in minutes.</summary>
    public int CacheTime { get; set; } = DefaultCacheTime;
}
