// Stand-in for nopCommerce: Nop.Core.Caching.ICacheKeyService (cache key preparation).
namespace Nop.Core.Caching;

public partial interface ICacheKeyService
{
    /// <summary>Formats the key's {0}.. placeholders with the parameters.</summary>
    CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>As PrepareKey, with the default cache time.</summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>As PrepareKey, with the short-term cache time.</summary>
    CacheKey PrepareKeyForShortTermCache(CacheKey cacheKey, params object[] cacheKeyParameters);
}
