/*
 * Builds the payment-info form shown for this payment method at checkout. InvokeAsync loads the
 * current store's plugin settings and fills a PaymentInfoModel with a localized redirection tip
 * and the order-creation mode. It then gathers warnings for license state, missing credentials and
 * a missing billing address. When orders are created after payment, it also checks the cart and
 * its total and sets the start-payment URL, an external-checkout flag and terms-of-service data.
 * Debug lines go out through LogMessageAsync only when debug info is enabled.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;
using System.Net;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Components
{
    [ViewComponent(Name = "PostFinanceCheckoutPayment")]
    public class PostFinanceCheckoutPaymentViewComponent : NopViewComponent
    {
        #region Fields

        private readonly IPostFinancePaymentManager _paymentManager;
        private readonly ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly INopUrlHelper _nopUrlHelper;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly Nop.Services.Helpers.IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CommonSettings _commonSettings;
        private readonly OrderSettings _orderSettings;
        private readonly PostFinanceCheckoutSettings _settings;
        /// <summary>
        /// Used only for its license status and license message, despite the type's name.
        /// </summary>
        private readonly TestDataPlugin _licenceManager;

        /// <summary>
        /// Read once from the injected settings in the constructor, not from the store-specific
        /// settings that InvokeAsync loads, so the debug flag does not follow per-store values.
        /// </summary>
        private readonly bool _showDebug;
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor

        public PostFinanceCheckoutPaymentViewComponent(IPostFinancePaymentManager paymentManager,
            ICustomerService customerService,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            INopUrlHelper nopUrlHelper,
            IWorkContext workContext,
            IStoreContext storeContext,
            Nop.Services.Helpers.IWebHelper webHelper,
            ILogger logger,
            CommonSettings commonSettings,
            OrderSettings orderSettings,
            PostFinanceCheckoutSettings postFinanceCheckoutSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            _paymentManager = paymentManager;
            _customerService = customerService;
            _localizationService = localizationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _nopUrlHelper = nopUrlHelper;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _commonSettings = commonSettings;
            _orderSettings = orderSettings;
            _settings = postFinanceCheckoutSettings;
            _licenceManager = vsn;
            _showDebug = postFinanceCheckoutSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Private methodos

        private async Task LogMessageAsync(string message)
        {
            // Writes nothing unless debug info is on and a logger was supplied, so callers can log
            // freely.
            if (_showDebug && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Returns the store- and language-specific tip as stored, which may hold markup. Only when
        /// that is blank does it fall back to a resource chosen by integration mode.
        /// </summary>
        private async Task<string> GetLocalizedRedirectionTipAsync(PostFinanceCheckoutSettings settings, int storeId)
        {
            var language = await _workContext.GetWorkingLanguageAsync();

            var localizedTip = await _localizationService.GetLocalizedSettingAsync(
                settings,
                x => x.RedirectionTip,
                language.Id,
                storeId,
                true,
                true);

            if (!string.IsNullOrWhiteSpace(localizedTip))
                return localizedTip;

            var defaultTipKey = settings.IntegrationMode == IntegrationMode.Lightbox
                ? "Plugins.Payments.PostFinanceCheckout.RedirectionTip.Lightbox"
                : "Plugins.Payments.PostFinanceCheckout.RedirectionTip.PaymentPage";

            var fallbackTip = await _localizationService.GetResourceAsync(defaultTipKey);

            // The fallback resource is HTML-encoded and wrapped in a paragraph. A blank resource
            // gives an empty string, so the view gets no empty paragraph.
            return string.IsNullOrWhiteSpace(fallbackTip)
                ? string.Empty
                : $"<p>{WebUtility.HtmlEncode(fallbackTip)}</p>";
        }
        #endregion

        #region Methods

        public async Task<IViewComponentResult> InvokeAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _paymentManager.LoadSettingsAsync(store.Id);

            var model = new PaymentInfoModel
            {
                RedirectionTip = await GetLocalizedRedirectionTipAsync(settings, store.Id),
                CreateOrderMode = settings.CreateOrderMode
            };

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("PaymentInfo");

            LicenseStatus status;
            try
            {
                // If reading the status throws, the error is logged and the status is treated as
                // Registered, so the form still renders with the normal checks.
                status = await _licenceManager.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try
                {
                    // A failure while logging is swallowed so that it cannot stop the view from
                    // rendering.
                    await _logger.ErrorAsync(ex.Message, ex);
                }
                catch
                {
                }
                status = LicenseStatus.Registered;
            }

            // An expired license or expired trial shows only the license message. All later checks
            // are skipped, and no start URL or terms data is set.
            if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
            {
                model.Warnings.Add(await _licenceManager.GetMessageAboutLicenceAsync());
                return await ViewAsync(viewPath, model);
            }

            // Credentials kontrolu
            if (!_paymentManager.HasCredentials(settings))
            {
                model.Warnings.Add(await _localizationService.GetResourceAsync(
                    "Plugins.Payments.PostFinanceCheckout.Warning.MissingCredentials"));
            }

            var customer = await _workContext.GetCurrentCustomerAsync();

            // Billing address kontrolu
            if (await _customerService.GetCustomerBillingAddressAsync(customer) == null)
            {
                model.Warnings.Add(await _localizationService.GetResourceAsync(
                    "Plugins.Payments.PostFinanceCheckout.Warning.MissingBillingAddress"));
            }

            decimal? orderTotal = null;

            // Only the after-payment mode needs the cart, its total, the start URL and the terms
            // settings. In before-payment mode the model carries just the tip and the credential
            // and billing-address warnings.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            {
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

                foreach (var warning in await _paymentManager.ValidateCartForPaymentAsync(cart, customer, store))
                {
                    // Validation can repeat a text already present, such as the billing-address
                    // warning, so duplicates are skipped by exact string match.
                    if (!model.Warnings.Contains(warning))
                        model.Warnings.Add(warning);
                }

                // The zero-price case is found by comparing against its localized text. When that
                // warning is present, the total is not computed and orderTotal stays null.
                if (!model.Warnings.Contains(await _localizationService.GetResourceAsync("Plugins.Payments.PostFinanceCheckout.Warning.PriceZero")))
                {
                    var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
                    orderTotal = cartTotal;

                    // A null total means the cart total could not be calculated, so the customer
                    // is told this mode cannot proceed.
                    if (!cartTotal.HasValue)
                        model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.PostFinanceCheckout.Info.CreateOrderMode.AfterPayment.Warning"));
                }

                model.StartPaymentUrl = Url.RouteUrl(PostFinanceCheckoutDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());

                // nopCommerce sürümü önemli değil: RouteData.Values üzerinden bak
                var customPluginName = "";
                try
                {
                    // A missing route value gives null, which becomes an empty string. The catch
                    // makes any failure here also fall back to an empty name.
                    customPluginName = this.RouteData?.Values["CustomPluginName"] as string ?? "";
                }
                catch
                {
                    customPluginName = "";
                }

                // True unless the route names this plugin, compared ignoring case. For example, an
                // empty name gives true, while "postfinancecheckout" gives false.
                model.ExternalCheckoutPlugin = !customPluginName.Equals("PostFinanceCheckout", StringComparison.InvariantCultureIgnoreCase);

                model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;

                // The popup flag and both topic URLs are filled only when terms must be accepted,
                // and stay unset otherwise.
                if (model.TermsOfServiceRequired)
                {
                    model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                    model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync("conditionsofuse");
                    model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = "conditionsofuse" });
                }
            }

            if (_showDebug)
            {
                // HasCredentials is evaluated again here, and orderTotal is empty whenever no
                // total was computed.
                await LogMessageAsync($"PostFinanceCheckoutPaymentViewComponent.InvokeAsync | Store={store.Id} | Customer={customer?.Id} | HasCredentials={_paymentManager.HasCredentials(settings)} | IntegrationMode={settings.IntegrationMode} | CreateOrderMode={settings.CreateOrderMode} | StartPaymentUrl={model.StartPaymentUrl} | ExternalCheckoutPlugin={model.ExternalCheckoutPlugin} | TermsOfServiceRequired={model.TermsOfServiceRequired} | OrderTotal={orderTotal} | Warnings={model.Warnings.Count}");
            }

            return await ViewAsync(viewPath, model);
        }

        #endregion
    }
}
