// Stand-in for nopCommerce: Nop.Services.Configuration.NopSettingsDefaults (cache key of the settings).
using Nop.Core.Caching;

namespace Nop.Services.Configuration;

public static partial class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
}
