// Stand-in for nopCommerce: IWebHelper (here in Nop.Services.Helpers only), URLs and details of the current request.
namespace Nop.Services.Helpers;

public partial interface IWebHelper
{
    /// <summary>IP address of the client ("" when there is no request).</summary>
    string GetCurrentIpAddress();

    /// <summary>scheme://host[/pathbase]/ of the current request (with a trailing slash); the store's URL without a request.</summary>
    string GetStoreLocation(bool? useSsl = null);

    /// <summary>"https" or "http", as the current request.</summary>
    string GetCurrentRequestProtocol();
}
