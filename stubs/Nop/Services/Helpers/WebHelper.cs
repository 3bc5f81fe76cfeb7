// Stand-in for nopCommerce: WebHelper over ASP.NET Core's HttpContext (Nop.Services.Helpers).
using System.Net;
using Microsoft.AspNetCore.Http;
using Nop.Core;

namespace Nop.Services.Helpers;

public partial class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreContext _storeContext;

    public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeContext = storeContext;
    }

    protected HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

    protected virtual string GetStoreHost(bool useSsl)
    {
        if (Request == null)
        {
            var store = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult();
            var url = store?.Url ?? string.Empty;

            return useSsl && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "https://" + url[7..] : url;
        }

        return $"{(useSsl ? Uri.UriSchemeHttps : Uri.UriSchemeHttp)}{Uri.SchemeDelimiter}{Request.Host}/";
    }

    public virtual string GetCurrentIpAddress()
    {
        var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
        if (address == null)
            return string.Empty;

        if (address.Equals(IPAddress.IPv6Loopback))
            return IPAddress.Loopback.ToString();

        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }

    public virtual bool IsCurrentConnectionSecured()
    {
        return Request?.IsHttps ?? false;
    }

    public virtual string GetStoreLocation(bool? useSsl = null)
    {
        var location = GetStoreHost(useSsl ?? IsCurrentConnectionSecured());
        if (Request != null)
            location = location.TrimEnd('/') + Request.PathBase;

        return $"{location.TrimEnd('/')}/";
    }

    public virtual string GetCurrentRequestProtocol()
    {
        return IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
    }
}
