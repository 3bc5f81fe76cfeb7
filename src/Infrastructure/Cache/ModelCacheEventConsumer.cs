/*
 * Supplies a cache key template for a themes path, formatted with two placeholder values.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Infrastructure.Cache
{
    public class ModelCacheEventConsumer
    {
        #region Fields

        public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

        /// <summary>
        /// Each access returns a new CacheKey built from the unformatted template.
        /// </summary>
        public static CacheKey THEMES_PATH_CacheKey => new(THEMES_PATH);

        #endregion
    }
}
