// Stand-in for nopCommerce: Nop.Core.Caching.CacheKey (cache key with prefixes and cache time in minutes).
namespace Nop.Core.Caching;

public partial class CacheKey
{
    /// <summary>Default cache time in minutes.</summary>
    public const int DefaultCacheTime = 60;

    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    /// <summary>Creates a new key with the key and prefixes formatted with the given parameters.</summary>
    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var cacheKey = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };

        if (!keyObjects.Any())
            return cacheKey;

        var parameters = keyObjects.Select(createCacheKeyParameters).ToArray();
        cacheKey.Key = string.Format(cacheKey.Key, parameters);

        for (var i = 0; i < cacheKey.Prefixes.Count; i++)
            cacheKey.Prefixes[i] = string.Format(cacheKey.Prefixes[i], parameters);

        return cacheKey;
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>Cache time in minutes.</summary>
    public int CacheTime { get; set; } = DefaultCacheTime;
}
