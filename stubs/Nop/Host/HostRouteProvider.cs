// Stand-in for nopCommerce: the host's own routes (Nop.Web's RouteProvider) for the pages the plugin links to,
// the admin area and the default route.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;

namespace Nop.Web.Infrastructure;

public static partial class HostRouteProvider
{
    /// <summary>Maps the host pages: Homepage, ShoppingCart, Checkout, CheckoutCompleted, OrderDetails, TopicPopup and /Admin/...</summary>
    public static void MapNopHostRoutes(this IEndpointRouteBuilder endpointRouteBuilder)
    {
        // These patterns have no language segment, unlike nopCommerce, which puts an optional
        // language code in front of its public routes when SEO-friendly URLs for languages are
        // turned on.
        endpointRouteBuilder.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
        endpointRouteBuilder.MapControllerRoute("ShoppingCart", "cart", new { controller = "ShoppingCart", action = "Cart" });
        endpointRouteBuilder.MapControllerRoute("AddProductToCart-Catalog", "addproducttocart/catalog/{productId:min(0)}/{shoppingCartTypeId:min(0)}/{quantity:min(0)}",
            new { controller = "ShoppingCart", action = "AddProductToCart_Catalog" });
        endpointRouteBuilder.MapControllerRoute("Checkout", "checkout", new { controller = "Checkout", action = "Index" });
        endpointRouteBuilder.MapControllerRoute("CheckoutConfirm", "checkout/confirm", new { controller = "Checkout", action = "Confirm" });
        endpointRouteBuilder.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int}", new { controller = "Checkout", action = "Completed" });
        endpointRouteBuilder.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Order", action = "Details" });
        endpointRouteBuilder.MapControllerRoute("TopicPopup", "t-popup/{SystemName}", new { controller = "Topic", action = "TopicDetailsPopup" });

        endpointRouteBuilder.MapAreaControllerRoute("areaRoute", AreaNames.ADMIN, "Admin/{controller=Home}/{action=Index}/{id?}");
        endpointRouteBuilder.MapControllerRoute("Default", "{controller=Home}/{action=Index}/{id?}");
    }
}
