/*
 * Connects the PostFinance Checkout provider to nopCommerce's payment pipeline as an
 * IPaymentMethod. At checkout, ProcessPaymentAsync runs first, then PostProcessPaymentAsync;
 * capture, refund and void go straight to IPostFinancePaymentManager. The CreateOrderMode setting
 * splits the flow. In AfterPayment mode an order is accepted only when PostFinanceCreateOrderScope
 * already holds a matching order GUID and transaction id. Otherwise the order is marked pending,
 * and post-processing redirects the customer to the plugin's redirect route unless the manager
 * reports the order as created after payment. Install and uninstall save or delete the default
 * settings and add or remove the plugin in the active payment method list.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Components;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

public class PostFinanceCheckoutProcessor : BasePlugin, IPaymentMethod
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IPostFinancePaymentManager _paymentManager;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly PaymentSettings _paymentSettings;
    private readonly PostFinanceCheckoutSettings _postFinanceCheckoutSettings;

    /// <summary>
    /// Copied once from the settings at construction, so this instance keeps that value even if the
    /// setting object changes later.
    /// </summary>
    private readonly bool showDebugInfo;

    private readonly ZENDATRALogger zendatraLogger;

    public PostFinanceCheckoutProcessor
        (
        IHttpContextAccessor httpContextAccessor,
        INopUrlHelper nopUrlHelper,
        IPostFinancePaymentManager paymentManager,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        IWebHelper webHelper,
        ILogger logger,
        PaymentSettings paymentSettings,
        PostFinanceCheckoutSettings postFinanceCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpContextAccessor = httpContextAccessor;
        _nopUrlHelper = nopUrlHelper;
        _paymentManager = paymentManager;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _settingService = settingService;
        _webHelper = webHelper;
        _logger = logger;
        _paymentSettings = paymentSettings;
        _postFinanceCheckoutSettings = postFinanceCheckoutSettings;

        showDebugInfo = postFinanceCheckoutSettings.showDebugInfo;

        this.zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes to ZENDATRALogger only when debug info was on at construction and a logger was
    /// injected; otherwise the message is silently dropped.
    /// </summary>
    private async Task LogAsync(string message)
    {
        if (showDebugInfo && zendatraLogger != null)
            await zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// CreateOrderMode comes from the settings loaded for the request's store, not from the
    /// injected settings. In AfterPayment mode the request must match the current order scope. In
    /// any other mode the order is just marked Pending, and payment happens after
    /// PostProcessPaymentAsync redirects.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        PostFinanceCheckoutSettings settings = await _paymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            return await ProcessPaymentForPostFinanceAfterPaymentAsync(processPaymentRequest);

        return new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };
    }

    /// <summary>
    /// Accepts the order only if PostFinanceCreateOrderScope holds a non-empty order GUID equal to
    /// the request's OrderGuid and a positive transaction id. Any mismatch yields an error result,
    /// so the order is not created, and the details go to both ILogger and the debug log.
    /// </summary>
    private async Task<ProcessPaymentResult> ProcessPaymentForPostFinanceAfterPaymentAsync(
        ProcessPaymentRequest processPaymentRequest)
    {
        Guid orderGuid = PostFinanceCreateOrderScope.CurrentOrderGuid;
        long transactionId = PostFinanceCreateOrderScope.CurrentTransactionId;

        // Example: the scope GUID equals the request GUID and the transaction id is 42, giving a
        // Pending result whose AuthorizationTransactionId is "42". A zero id or Guid.Empty falls
        // through to the error.
        if (orderGuid != Guid.Empty &&
            orderGuid == processPaymentRequest.OrderGuid &&
            transactionId > 0)
        {
            // Invariant culture keeps the stored transaction id as plain digits whatever the
            // thread culture is.
            return new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending,
                AuthorizationTransactionId = transactionId.ToString(CultureInfo.InvariantCulture),
                AuthorizationTransactionResult = ""
            };
        }

        // The error text is looked up as a locale resource rather than written in the code.
        ProcessPaymentResult processPaymentResult = new ProcessPaymentResult();
        string errorMessage = await _localizationService.GetResourceAsync(
            "Plugins.MelveVo.PostFinanceCheckout.CreateOrderAfterPayment.OrderInitializationFailed");

        processPaymentResult.AddError(errorMessage);

        string logMessage =
            $"Error PostFinanceCreateOrderAfterPayment: orderGuid del pedido = {processPaymentRequest.OrderGuid}, " +
            $"requestGuid = {processPaymentRequest.CustomerId}, " +
            $"requestTotal = {processPaymentRequest.OrderTotal}, " +
            $"currentOrderGuid = {orderGuid}";

        await _logger.ErrorAsync(logMessage);
        await LogAsync(logMessage);

        return processPaymentResult;
    }

    /// <summary>
    /// Runs after the order is saved; a null request or order is ignored. Orders the manager
    /// reports as created after payment have already been paid, so they are left alone. Others are
    /// sent to the plugin's redirect route with their id, using the current request's scheme so the
    /// absolute URL keeps http or https.
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        Order order = postProcessPaymentRequest?.Order;

        if (order is null)
            return;

        bool createdAfterPayment = await _paymentManager.IsOrderCreatedAfterPaymentAsync(order);

        if (createdAfterPayment)
        {
            if (showDebugInfo)
                await LogAsync($"PostProcess omitido para orderId {order.Id}: la orden se creó después del pago.");

            return;
        }

        string redirectUrl = _nopUrlHelper.RouteUrl(
            PostFinanceCheckoutDefaults.RedirectHandlerRoute,
            new { orderId = order.Id },
            _webHelper.GetCurrentRequestProtocol());

        if (showDebugInfo)
            await LogAsync($"PostProcess seguro para orderId {order.Id}: redirectUrl {redirectUrl}");

        // Response.Redirect only sets the status and Location header; control then returns to the
        // caller.
        _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
    }

    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// The fee is either the fixed AdditionalFee or, when AdditionalFeePercentage is true, that
    /// value as a percentage; nopCommerce's order total service does the calculation.
    /// </summary>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(
            cart,
            _postFinanceCheckoutSettings.AdditionalFee,
            _postFinanceCheckoutSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Capture, refund and void are delegated to the payment manager, and its results are returned
    /// unchanged.
    /// </summary>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await _paymentManager.CaptureAsync(capturePaymentRequest);
    }

    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _paymentManager.RefundAsync(refundPaymentRequest);
    }

    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _paymentManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// A request without InitialOrder is processed as an ordinary payment. Requests that carry an
    /// initial order are refused, in line with RecurringPaymentType being NotSupported.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        if (processPaymentRequest.InitialOrder is null)
            return await ProcessPaymentAsync(processPaymentRequest);

        ProcessPaymentResult processPaymentResult = new ProcessPaymentResult();
        processPaymentResult.AddError("Recurring payments are not supported.");

        return processPaymentResult;
    }

    /// <summary>
    /// Returns a fresh result with no errors added.
    /// </summary>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        return Task.FromResult(new CancelRecurringPaymentResult());
    }

    /// <summary>
    /// A null order throws. Orders created after payment cannot be post-processed again, which
    /// matches the early return in PostProcessPaymentAsync; any other order may retry the redirect.
    /// </summary>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return !await _paymentManager.IsOrderCreatedAfterPaymentAsync(order);
    }

    /// <summary>
    /// No form fields are collected, so validation reports no errors and GetPaymentInfoAsync
    /// returns an empty request.
    /// </summary>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        return Task.FromResult<IList<string>>(new List<string>());
    }

    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        return Task.FromResult(new ProcessPaymentRequest());
    }

    public override string GetConfigurationPageUrl()
    {
        // The admin path is appended directly after the store location returned by the web helper.
        return $"{_webHelper.GetStoreLocation()}Admin/PostFinanceCheckoutSettings/Configure";
    }

    public Type GetPublicViewComponent()
    {
        return typeof(PostFinanceCheckoutPaymentViewComponent);
    }

    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Example: AfterPayment mode with SkipPaymentInfoStepForRedirectionPaymentMethods set to true
    /// reports Standard, so checkout treats the method as non-redirecting. Every other combination
    /// reports Redirection, including AfterPayment with the global flag off.
    /// </summary>
    public PaymentMethodType PaymentMethodType
    {
        get
        {
            if (_postFinanceCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment &&
                _paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods)
            {
                return PaymentMethodType.Standard;
            }

            return PaymentMethodType.Redirection;
        }
    }

    /// <summary>
    /// The setting is honoured only in BeforePayment mode; in any other mode this stays false.
    /// </summary>
    public bool SkipPaymentInfo =>
        _postFinanceCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment &&
        _postFinanceCheckoutSettings.SkipPaymentInfo;

    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync(
            "Plugins.MelveVo.PostFinanceCheckout.PaymentMethodDescription");
    }

    /// <summary>
    /// Installs locale resources first, then stores the defaults. These are empty credentials,
    /// AfterPayment order creation, payment page integration, authorize and capture, signed
    /// webhooks required, no extra fee and debug logging off.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        await _settingService.SaveSettingAsync(new PostFinanceCheckoutSettings
        {
            SpaceId = 0,
            ApplicationUserId = 0,
            AuthenticationKey = string.Empty,
            EnvironmentMode = EnvironmentMode.UseConfiguration,
            CreateOrderMode = CreateOrderMode.AfterPayment,
            RefundWhenOrderFails = false,
            IntegrationMode = IntegrationMode.PaymentPage,
            TransactMode = TransactMode.AuthorizeAndCapture,
            AllowedPaymentMethodConfigurationIds = string.Empty,
            SendOrderLines = true,
            SendAddresses = true,
            DisableProviderEmails = true,
            RequireSignedWebhooks = true,
            WebhookUrlId = 0,
            WebhookListenerTransactionId = 0,
            WebhookListenerRefundId = 0,
            SkipPaymentInfo = true,
            SupportMultiCurrency = false,
            Description = "",
            RedirectionTip = "",
            AdditionalFee = 0.00M,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = ""
        });

        // PaymentSettings is resolved from the engine here rather than taken from the injected
        // field. The Contains check keeps the system name from being added twice.
        PaymentSettings paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();

        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Removes the locale resources and the plugin's settings. It then takes the plugin out of
        // the active payment methods, if present, before the base uninstall runs.
        await InstallLocaleResources.UnInstallAsync("Plugin.Payments.PostFinanceCheckout");
        await _settingService.DeleteSettingAsync<PostFinanceCheckoutSettings>();

        PaymentSettings paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();

        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.UninstallAsync();
    }

    /// <summary>
    /// Only refreshes the locale resources when the plugin is updated.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();
    }
}
