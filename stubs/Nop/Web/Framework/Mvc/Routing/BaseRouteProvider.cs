// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.Routing.BaseRouteProvider.
// The stand-in host has no SEO-friendly language URLs (as nopCommerce with that setting off), so the language
// pattern is empty: "" + "/" + "Plugins/..." is the template "/Plugins/...", whose leading "/" routing ignores.
namespace Nop.Web.Framework.Mvc.Routing;

public abstract partial class BaseRouteProvider
{
    /// <summary>Route pattern of the language segment: empty, URLs carry no language code.</summary>
    protected virtual string GetLanguageRoutePattern()
    {
        return string.Empty;
    }
}
