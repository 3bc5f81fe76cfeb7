// Stand-in for nopCommerce: Nop.Services.Themes.ThemeContext.
// The theme is the store's "storeinformationsettings.defaultstoretheme" setting, else nopCommerce's default theme "DefaultClean".
using Nop.Core;
using Nop.Services.Configuration;

namespace Nop.Services.Themes;

public partial class ThemeContext : IThemeContext
{
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;

    public ThemeContext(ISettingService settingService, IStoreContext storeContext)
    {
        _settingService = settingService;
        _storeContext = storeContext;
    }

    public virtual async Task<string> GetWorkingThemeNameAsync()
    {
        // Unlike nopCommerce, no theme chosen by the customer is used, and the name is not checked
        // against installed themes.
        var store = await _storeContext.GetCurrentStoreAsync();
        var themeName = await _settingService.GetSettingByKeyAsync<string>("storeinformationsettings.defaultstoretheme",
            null, store?.Id ?? 0, true);

        return string.IsNullOrWhiteSpace(themeName) ? "DefaultClean" : themeName;
    }
}
