// Stand-in for nopCommerce: Nop.Core.Caching.ICacheKeyService (cache key preparation).
namespace Nop.Core.Caching;

public partial interface ICacheKeyService
{
    /// <summary>Formats the key's {0}.. placeholders with the parameters, with the default cache time.</summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
}
