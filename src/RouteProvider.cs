/*
 * Registers six named controller endpoints, each pointing at an action on the PostFinanceCheckout
 * controller, with route names and URL patterns taken from PostFinanceCheckoutDefaults. The
 * webhook URL is mapped as given, while the other five are prefixed with the language segment
 * pattern from the base provider.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The language prefix is computed once and reused for every storefront-facing route below.
        var langRoute = GetLanguageRoutePattern();
        // The webhook route is deliberately left without the language prefix, so its address does
        // not vary with the storefront language.
        endpointRouteBuilder.MapControllerRoute(PostFinanceCheckoutDefaults.WebhookRoute, PostFinanceCheckoutDefaults.WebhookUrl, new { controller = "PostFinanceCheckout", action = "Webhook" });
        // Conventional route names must be unique, so each Defaults route name here must differ
        // from the others and from routes registered elsewhere.
        endpointRouteBuilder.MapControllerRoute(PostFinanceCheckoutDefaults.RedirectHandlerRoute, langRoute + PostFinanceCheckoutDefaults.RedirectHandlerUrl, new { controller = "PostFinanceCheckout", action = "RedirectHandler" });
        endpointRouteBuilder.MapControllerRoute(PostFinanceCheckoutDefaults.ReturnHandlerRoute, langRoute + PostFinanceCheckoutDefaults.ReturnHandlerUrl, new { controller = "PostFinanceCheckout", action = "ReturnHandler" });
        endpointRouteBuilder.MapControllerRoute(PostFinanceCheckoutDefaults.CancelHandlerRoute, langRoute + PostFinanceCheckoutDefaults.CancelHandlerUrl, new { controller = "PostFinanceCheckout", action = "CancelHandler" });
        endpointRouteBuilder.MapControllerRoute(PostFinanceCheckoutDefaults.StartPaymentRoute, langRoute + PostFinanceCheckoutDefaults.StartPaymentUrl, new { controller = "PostFinanceCheckout", action = "StartPayment" });
        endpointRouteBuilder.MapControllerRoute(PostFinanceCheckoutDefaults.LightboxRoute, langRoute + PostFinanceCheckoutDefaults.LightboxUrl, new { controller = "PostFinanceCheckout", action = "Lightbox" });

    }

    public int Priority
    {
        get { return -100; }
    }
}
