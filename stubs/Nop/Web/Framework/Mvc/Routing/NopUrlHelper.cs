// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.Routing.NopUrlHelper (named routes through the link generator).
// Topics have no SEO slugs here: the topic URL is the host's "TopicPopup" route for the system name.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public partial class NopUrlHelper : INopUrlHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;

    public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
    {
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
    }

    public virtual string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        var routeValues = new RouteValueDictionary(values);
        var fragmentString = string.IsNullOrEmpty(fragment) ? default : new FragmentString("#" + fragment);

        if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
            return httpContext != null
                ? _linkGenerator.GetPathByRouteValues(httpContext, routeName, routeValues, fragment: fragmentString)
                : _linkGenerator.GetPathByRouteValues(routeName, routeValues, fragment: fragmentString);

        var request = httpContext?.Request;
        var scheme = string.IsNullOrEmpty(protocol) ? request?.Scheme ?? Uri.UriSchemeHttp : protocol;
        var hostString = string.IsNullOrEmpty(host) ? request?.Host ?? default : new HostString(host);

        return _linkGenerator.GetUriByRouteValues(routeName, routeValues, scheme, hostString,
            request?.PathBase ?? default, fragmentString);
    }

    public virtual Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null)
    {
        // No topic is looked up, so any system name gets a URL, even one with no topic;
        // nopCommerce loads the topic for the current store and links to its SEO slug.
        return Task.FromResult(RouteUrl("TopicPopup", new { SystemName = systemName }, protocol, host, fragment));
    }
}
