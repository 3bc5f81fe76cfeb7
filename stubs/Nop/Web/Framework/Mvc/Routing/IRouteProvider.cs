// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.Routing.IRouteProvider (routes a plugin adds).
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public partial interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
}
