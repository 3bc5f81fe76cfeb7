/*
 * Resolves a view name to a relative file path, preferring a copy under the working theme.
 * GetViewPathAsync adds the .cshtml extension when it is missing and hands off to
 * GetThemesPathAsync. That method reads the result from the static cache, keyed by theme name and
 * file, and on a miss computes it by probing candidate paths in turn.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;

using MelveVo.Plugin.Payments.PostFinanceCheckout.Infrastructure.Cache;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The comparison ignores case, so a name already ending in .CSHTML is left unchanged.
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname = $"{viewname}.cshtml";
        }
        return await GetThemesPathAsync(viewname);
    }
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var themeContext = EngineContext.Current.Resolve<IThemeContext>();
        var currentThemeName = await themeContext.GetWorkingThemeNameAsync();

        return await EngineContext.Current.Resolve<IStaticCacheManager>().GetAsync(
            EngineContext.Current.Resolve<IStaticCacheManager>().PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.THEMES_PATH_CacheKey,
                currentThemeName,
                file),
            () =>
            {
                var fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();
                var relativePath = $"{PluginLog.Folder}/Themes/{currentThemeName}/Views/{file}";
                // Probe order is the theme's Views folder, then Views directly under
                // PluginLog.Folder, then the theme's Views/shared, then Views/shared.
                if (!fileProvider.FileExists(fileProvider.MapPath(relativePath)))
                {
                    relativePath = $"{PluginLog.Folder}/Views/{file}";
                    if (!fileProvider.FileExists(fileProvider.MapPath(relativePath)))
                    {
                        relativePath = $"{PluginLog.Folder}/Themes/{currentThemeName}/Views/shared/{file}";
                        if (!fileProvider.FileExists(fileProvider.MapPath(relativePath)))
                        {
                            // This last candidate is returned without an existence check, so a
                            // file found nowhere still yields this path.
                            relativePath = $"{PluginLog.Folder}/Views/shared/{file}";
                        }
                    }
                }
                return relativePath;
            });
    }
}
