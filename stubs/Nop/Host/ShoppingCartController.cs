// Stand-in for nopCommerce: Nop.Web.Controllers.ShoppingCartController (the cart page: lines, totals, link to checkout).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers;

public partial class ShoppingCartController : BaseController
{
    private readonly HostModelFactory _hostModelFactory;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly INotificationService _notificationService;
    private readonly IProductService _productService;

    public ShoppingCartController(HostModelFactory hostModelFactory,
        IShoppingCartService shoppingCartService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IGenericAttributeService genericAttributeService,
        INotificationService notificationService,
        IProductService productService)
    {
        _notificationService = notificationService;
        _productService = productService;
        _hostModelFactory = hostModelFactory;
        _shoppingCartService = shoppingCartService;
        _storeContext = storeContext;
        _workContext = workContext;
        _genericAttributeService = genericAttributeService;
    }

    /// <summary>
    /// This stub opens the cart with no permission check, unlike nopCommerce, which first checks
    /// the "enable shopping cart" permission and otherwise sends the customer to the homepage.
    /// </summary>
    public virtual async Task<IActionResult> Cart()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        var model = await _hostModelFactory.PrepareCartModelAsync(cart);
        if (cart.Any())
            foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart,
                await _genericAttributeService.GetAttributeAsync<string>(customer, Nop.Core.Domain.Customers.NopCustomerDefaults.CheckoutAttributes, store.Id), false))
                model.Warnings.Add(warning);

        return View("~/Views/ShoppingCart/Cart.cshtml", model);
    }

    [HttpPost]
    public virtual async Task<IActionResult> AddProductToCart_Catalog(int productId, int shoppingCartTypeId, int quantity)
    {
        var product = await _productService.GetProductByIdAsync(productId);
        if (product == null || product.Deleted || !product.Published)
            return RedirectToRoute("Homepage");

        var store = await _storeContext.GetCurrentStoreAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var warnings = await _shoppingCartService.AddToCartAsync(customer, product, (ShoppingCartType)shoppingCartTypeId, store.Id, quantity: quantity);
        foreach (var warning in warnings)
            _notificationService.WarningNotification(warning);

        return warnings.Any() ? RedirectToRoute("Homepage") : RedirectToRoute("ShoppingCart");
    }
}
