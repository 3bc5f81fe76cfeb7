// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.Routing.INopUrlHelper (URLs of named routes).
namespace Nop.Web.Framework.Mvc.Routing;

public partial interface INopUrlHelper
{
    /// <summary>URL of the named route; absolute when a protocol or host is given, else a path.</summary>
    string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null);

    /// <summary>URL of the topic page with the system name.</summary>
    Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null);
}
