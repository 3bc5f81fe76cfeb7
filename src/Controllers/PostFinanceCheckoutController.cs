/*
 * Holds the payment controller's injected services and settings, plus the helpers its actions rely
 * on. The helpers parse transaction ids, check for HTTPS URLs, and build route URLs for checkout,
 * the webhook, the lightbox, return, cancel and redirect. They also decide which PostFinance
 * transaction states count as paid and whether a transaction's metadata marks it as deferred order
 * creation. GetCustomerAsync works out which customer a callback refers to, preferring the current
 * session's customer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

public partial class PostFinanceCheckoutController : BasePaymentController
{
    #region Fields

    private const int WebhookMaxBodyBytes = 65536;

    private readonly IPostFinancePaymentManager _paymentManager;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICustomerService _customerService;
    private readonly IStoreService _storeService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly PostFinanceCheckoutSettings _settings;
    /// <summary>
    /// Read once from the settings in the constructor, so it reflects the settings as they were
    /// when this controller instance was built.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public PostFinanceCheckoutController(
        IPostFinancePaymentManager paymentManager,
        IPaymentPluginManager paymentPluginManager,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        IShoppingCartService shoppingCartService,
        IGenericAttributeService genericAttributeService,
        ICustomerService customerService,
        IStoreService storeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        PostFinanceCheckoutSettings postFinanceCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _paymentManager = paymentManager;
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _shoppingCartService = shoppingCartService;
        _genericAttributeService = genericAttributeService;
        _customerService = customerService;
        _storeService = storeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _settings = postFinanceCheckoutSettings;
        _showDebugInfo = postFinanceCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    private async Task LogAsync(string message)
    {
        // Every message is prefixed with a cart emoji before it goes to the plugin's own logger.
        await _zendatraLogger.LogMessageAsync($"🛒 {message}");
    }

    /// <summary>
    /// Returns 0 for null or blank input, for text that is not plain digits, for a value outside
    /// the long range, and for zero, so 0 means there is no usable id. NumberStyles.None rejects
    /// signs, separators and surrounding spaces, which is why the value is trimmed first: " 123 "
    /// gives 123, while "-5" and "1,000" give 0.
    /// </summary>
    private static long ParseTransactionId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            !long.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var transactionId) ||
            transactionId <= 0)
            return 0;

        return transactionId;
    }

    private static bool IsHttpsUrl(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps;
    }

    private  IActionResult JsonRedirect(string redirectUrl)
    {
        // The anonymous object serializes to a JSON body with a single redirectUrl property.
        return Json(new { redirectUrl = redirectUrl });
    }

    private  string? GetListenerUrl()
    {
        // Url.RouteUrl returns a relative path here, or null when no route matches the name.
        return Url.RouteUrl(PostFinanceCheckoutDefaults.WebhookRoute);
    }

    private string? GetCheckoutUrl()
    {
        return Url.RouteUrl(PostFinanceCheckoutDefaults.CheckoutRoute);
    }

    private string GetLightboxUrl(Guid orderGuid)
    {
        // Passing the current request protocol makes RouteUrl return an absolute URL, with
        // orderGuid filled in as a route value.
        return Url.RouteUrl(PostFinanceCheckoutDefaults.LightboxRoute, new { orderGuid }, _webHelper.GetCurrentRequestProtocol());
    }

    private static bool IsCreateModeTransaction(PostFinanceTransaction? transaction, Guid expectedOrderGuid)
    {
        // True only when the transaction exists, its order-guid metadata parses and equals
        // expectedOrderGuid, and its create-order-mode metadata equals "deferred" in any letter
        // case.
        return transaction is not null &&
               Guid.TryParse(transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataOrderGuid), out var metadataOrderGuid) &&
               metadataOrderGuid == expectedOrderGuid &&
               string.Equals(transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataCreateOrderMode), "deferred", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCreateModeTransaction(PostFinanceTransaction? transaction)
    {
        // Same create-mode test as the overload above, but without matching the transaction to a
        // specific order guid.
        return transaction is not null &&
               string.Equals(transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataCreateOrderMode), "deferred", StringComparison.OrdinalIgnoreCase);
    }

    private string GetCurrentRequestProtocol()
    {
        return _webHelper.GetCurrentRequestProtocol();
    }

    private string GetReturnUrl(Guid customerGuid, Guid orderGuid)
    {
        // Absolute URL built from both guids, so the handler can identify the customer and the
        // order when the request comes back.
        return Url.RouteUrl(PostFinanceCheckoutDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid }, _webHelper.GetCurrentRequestProtocol());
    }

    private string GetCancelUrl(Guid customerGuid, Guid orderGuid)
    {
        return Url.RouteUrl(PostFinanceCheckoutDefaults.CancelHandlerRoute, new { customerGuid, orderGuid }, _webHelper.GetCurrentRequestProtocol());
    }

    private string GetTransactionRedirectUrl(int orderId)
    {
        // No protocol is passed, so unlike the return and cancel URLs this one stays relative.
        return Url.RouteUrl(PostFinanceCheckoutDefaults.RedirectHandlerRoute, new { orderId });
    }

    private static bool IsPaidState(PostFinanceTransactionState state)
    {
        // Authorized, Completed and Fulfill count as paid. Every other state, including any
        // pending or processing state, returns false.
        return state == PostFinanceTransactionState.Authorized ||
               state == PostFinanceTransactionState.Completed ||
               state == PostFinanceTransactionState.Fulfill;
    }

    private async Task<(Customer customer, bool isRegistered)> GetCustomerAsync(Guid customerGuid)
    {
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();

        // If the current customer's guid matches, that customer is returned and isRegistered is
        // true unless they are a guest. Otherwise the customer is looked up by guid, falling back
        // to the current customer when none is found. In that case isRegistered is always false.
        return (currentCustomer.CustomerGuid.Equals(customerGuid)
            ? currentCustomer : await _customerService.GetCustomerByGuidAsync(customerGuid) ?? await _workContext.GetCurrentCustomerAsync(),
            currentCustomer.CustomerGuid.Equals(customerGuid) && !await _customerService.IsGuestAsync(currentCustomer));
    }

    #endregion
}
