// Stand-in for nopCommerce: Nop.Services.Themes.IThemeContext (the working theme).
namespace Nop.Services.Themes;

public partial interface IThemeContext
{
    Task<string> GetWorkingThemeNameAsync();
}
