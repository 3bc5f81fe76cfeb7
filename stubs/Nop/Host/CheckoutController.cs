// Stand-in for nopCommerce: Nop.Web.Controllers.CheckoutController, reduced to one page: billing address, the active
// payment method's public view component, and a "Confirm order" form that places the order (IOrderProcessingService)
// and post-processes the payment (IPaymentService), following the payment method's redirect if it set one.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Host;

namespace Nop.Web.Controllers;

public partial class CheckoutController : BaseController
{
    private readonly HostModelFactory _hostModelFactory;
    private readonly ICountryService _countryService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPaymentService _paymentService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;

    public CheckoutController(HostModelFactory hostModelFactory,
        ICountryService countryService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IPaymentService paymentService,
        IShoppingCartService shoppingCartService,
        IStoreContext storeContext,
        IWorkContext workContext)
    {
        _hostModelFactory = hostModelFactory;
        _countryService = countryService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _paymentService = paymentService;
        _shoppingCartService = shoppingCartService;
        _storeContext = storeContext;
        _workContext = workContext;
    }

    /// <summary>The selected payment method when it is active, else the first active one (saved as selected, as the payment method step does).</summary>
    protected virtual async Task<IPaymentMethod> GetPaymentMethodAsync(Customer customer, int storeId)
    {
        var paymentMethods = await _paymentPluginManager.LoadActivePluginsAsync(customer, storeId);
        var selected = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
        // The first active method is used when none is selected, however many are active;
        // nopCommerce skips the selection step only when a single method is active and its setting
        // allows it.
        var paymentMethod = paymentMethods.FirstOrDefault(method => method.PluginDescriptor.SystemName.Equals(selected, StringComparison.InvariantCultureIgnoreCase))
            ?? paymentMethods.FirstOrDefault();

        if (paymentMethod != null && !paymentMethod.PluginDescriptor.SystemName.Equals(selected, StringComparison.InvariantCultureIgnoreCase))
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod.PluginDescriptor.SystemName, storeId);

        return paymentMethod;
    }

    protected virtual async Task<CheckoutModel> PrepareCheckoutModelAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart)
    {
        var model = new CheckoutModel
        {
            BillingAddress = await _customerService.GetCustomerBillingAddressAsync(customer)
        };
        if (model.BillingAddress?.CountryId is int countryId)
            model.BillingCountry = (await _countryService.GetCountryByIdAsync(countryId))?.Name;

        var paymentMethod = await GetPaymentMethodAsync(customer, storeId);
        if (paymentMethod != null)
        {
            model.PaymentMethodSystemName = paymentMethod.PluginDescriptor.SystemName;
            model.PaymentMethodDescription = await paymentMethod.GetPaymentMethodDescriptionAsync();
            model.PaymentViewComponent = paymentMethod.GetPublicViewComponent();
        }

        //after the payment method is selected: the totals include its fee
        model.Cart = await _hostModelFactory.PrepareCartModelAsync(cart);

        return model;
    }

    public virtual async Task<IActionResult> Index()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        return View("~/Views/Checkout/Index.cshtml", await PrepareCheckoutModelAsync(customer, store.Id, cart));
    }

    [HttpPost]
    public virtual async Task<IActionResult> Confirm()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return RedirectToRoute("ShoppingCart");

        var paymentMethod = await GetPaymentMethodAsync(customer, store.Id);
        // The request is built fresh, with no payment form values; nopCommerce's confirm step
        // reuses the request that the payment info step kept in session after validating the form
        // and filling it through GetPaymentInfoAsync.
        var processPaymentRequest = new ProcessPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = Guid.NewGuid(),
            PaymentMethodSystemName = paymentMethod?.PluginDescriptor.SystemName
        };

        var placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
        if (!placeOrderResult.Success)
        {
            var model = await PrepareCheckoutModelAsync(customer, store.Id,
                await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id));
            foreach (var error in placeOrderResult.Errors)
                model.Errors.Add(error);

            return View("~/Views/Checkout/Index.cshtml", model);
        }

        // nopCommerce then checks IWebHelper.IsRequestBeingRedirected and IsPostBeingDone; this
        // stub reads the response status and Location header instead.
        await _paymentService.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = placeOrderResult.PlacedOrder });

        //the payment method redirected (HttpContext.Response.Redirect)
        if (Response.StatusCode is StatusCodes.Status301MovedPermanently or StatusCodes.Status302Found && Response.Headers.Location.Count > 0)
            return new EmptyResult();

        return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
    }

    public virtual async Task<IActionResult> Completed(int orderId)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return RedirectToRoute("Homepage");

        return View("~/Views/Checkout/Completed.cshtml", await _hostModelFactory.PrepareOrderModelAsync(order, false, true));
    }
}
