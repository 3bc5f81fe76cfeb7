/*
 * Builds PostFinance Checkout transactions for orders and shopping carts and supplies the helpers
 * they rely on: settings, credential checks, webhook addresses, currency and amount resolution,
 * and parsing and formatting of identifiers. Order items and cart items are first turned into
 * neutral line sources with tax-inclusive and tax-exclusive unit amounts.
 * PostFinanceLineItemBuilder then turns those sources into API line items, using the total that
 * must be charged. A creation request is assembled from the settings and sent to the API client.
 * If the API reports a validation error, the request is sent once more with a single summary line.
 * For orders, the returned transaction id is written to the order's AuthorizationTransactionId and
 * the order is saved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// PostFinance Checkout payment manager
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    private readonly IPostFinanceApiClient _apiClient;
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IPaymentService _paymentService;
    private readonly ITaxService _taxService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IGiftCardService _giftCardService;
    private readonly IRewardPointService _rewardPointService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IStoreMappingService _storeMappingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly PostFinanceCheckoutSettings _postFinanceCheckoutSettings;
    /// <summary>
    /// Copied from the injected settings once, at construction, so changing that setting later has
    /// no effect on an instance that already exists.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    /// <summary>
    /// Only stores its dependencies. The sole other step is caching the debug flag from the
    /// injected settings, so a null settings object fails here rather than later.
    /// </summary>
    public PostFinancePaymentManager(IPostFinanceApiClient apiClient,
        IAddressService addressService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IRepository<GenericAttribute> genericAttributeRepository,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IProductService productService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IPriceCalculationService priceCalculationService,
        IOrderProcessingService orderProcessingService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        IPaymentService paymentService,
        ITaxService taxService,
        IPriceFormatter priceFormatter,
        IGiftCardService giftCardService,
        IRewardPointService rewardPointService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IStoreMappingService storeMappingService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        ShoppingCartSettings shoppingCartSettings,
        PostFinanceCheckoutSettings postFinanceCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _addressService = addressService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _genericAttributeRepository = genericAttributeRepository;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _productService = productService;
        _orderService = orderService;
        _currencyService = currencyService;
        _priceCalculationService = priceCalculationService;
        _orderProcessingService = orderProcessingService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _paymentService = paymentService;
        _taxService = taxService;
        _priceFormatter = priceFormatter;
        _giftCardService = giftCardService;
        _rewardPointService = rewardPointService;
        _settingService = settingService;
        _localizationService = localizationService;
        _languageService = languageService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _storeMappingService = storeMappingService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _currencySettings = currencySettings;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
        _shoppingCartSettings = shoppingCartSettings;
        _postFinanceCheckoutSettings = postFinanceCheckoutSettings;
        _showDebugInfo = postFinanceCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Turns a stored or posted identifier into a positive long, with 0 standing for "none".
    /// NumberStyles.None accepts only digits after trimming, so a sign, thousands separator or
    /// decimal point makes parsing fail. Examples: " 42 " gives 42, "-5" and "4.2" give 0, and a
    /// value too large for a long also gives 0.
    /// </summary>
    private static long GetInt64Value(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        if (!long.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
        {
            return 0;
        }

        // "0" parses, but it is still reported as 0, so no valid identifier is ever zero or
        // negative.
        return id > 0 ? id : 0;
    }

    private static bool IsValidInt64(string value)
    {
        return GetInt64Value(value) != 0;
    }

    /// <summary>
    /// The id &gt; 0 guard stops an unparsable value, which yields 0, from matching an id of 0.
    /// </summary>
    private static bool HasInt64Value(string value, long id)
    {
        return id > 0 && GetInt64Value(value) == id;
    }

    /// <summary>
    /// Invariant culture keeps the digits free of culture-specific formatting, so GetInt64Value can
    /// read the text back.
    /// </summary>
    private static string FormatInt64(long id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing value becomes an empty string. Otherwise the value is printed exactly as given and
    /// the literal " UTC" is appended; no time-zone conversion happens here.
    /// </summary>
    private static string FormatUtcTimestamp(DateTime? value)
    {
        if (!value.HasValue)
        {
            return string.Empty;
        }

        return value.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
    }

    /// <summary>
    /// All amount formatting goes through PostFinanceAmountHelper, so formatting that depends on
    /// the currency stays in one place.
    /// </summary>
    private static string FormatAmount(decimal value, string currencyCode)
    {
        return PostFinanceAmountHelper.Format(value, currencyCode);
    }

    /// <summary>
    /// True for Paid, PartiallyRefunded and Refunded. Any other nopCommerce payment status gives
    /// false.
    /// </summary>
    private static bool IsPaidOrRefundedStatus(PaymentStatus status)
    {
        return status == PaymentStatus.Paid
               || status == PaymentStatus.PartiallyRefunded
               || status == PaymentStatus.Refunded;
    }

    /// <summary>
    /// Authorized counts as successfully paid along with Completed and Fulfill, so a
    /// deferred-completion transaction passes this check before it is captured.
    /// </summary>
    private static bool IsSuccessfullyPaidState(PostFinanceTransactionState state)
    {
        return state == PostFinanceTransactionState.Authorized
               || state == PostFinanceTransactionState.Completed
               || state == PostFinanceTransactionState.Fulfill;
    }

    /// <summary>
    /// A narrower check than IsSuccessfullyPaidState: Authorized is excluded, so only captured or
    /// fulfilled transactions qualify.
    /// </summary>
    private static bool IsCompletedOrFulfilledState(PostFinanceTransactionState state)
    {
        return state == PostFinanceTransactionState.Completed
               || state == PostFinanceTransactionState.Fulfill;
    }

    /// <summary>
    /// A null transaction or null state gives an empty string. Trimming and upper-casing let
    /// callers compare against upper-case state names whatever the casing in the response.
    /// </summary>
    private static string GetNormalizedTransactionState(PostFinanceTransaction transaction)
    {
        return (transaction?.State ?? string.Empty).Trim().ToUpperInvariant();
    }

    private string BuildMerchantReference(PostFinanceCheckoutSettings settings, string orderNumber)
    {
        var description = string.IsNullOrWhiteSpace(settings.Description) ? "" : settings.Description;
        var reference = "".Length > 0 && description.Contains("")
            ? description.Replace("", orderNumber ?? string.Empty)
            : (description + "" + orderNumber).Trim();

        // The result is reduced to ASCII and cut to the merchant reference length limit.
        return PostFinanceAmountHelper.SanitizeAscii(reference, PostFinanceCheckoutDefaults.MerchantReferenceMaxLength);
    }

    /// <summary>
    /// Only the Authorize mode leads to deferred completion. Every other TransactMode value
    /// completes the payment immediately.
    /// </summary>
    private static string GetTransactMode(PostFinanceCheckoutSettings settings)
    {
        if (settings.TransactMode != TransactMode.Authorize)
        {
            return "COMPLETE_IMMEDIATELY";
        }

        return "COMPLETE_DEFERRED";
    }

    /// <summary>
    /// Settings other than the two explicit force modes fall back to "USE_CONFIGURATION", so new
    /// enum values default to that strategy.
    /// </summary>
    private static string GetEnvironmentStrategy(PostFinanceCheckoutSettings settings)
    {
        switch (settings.EnvironmentMode)
        {
            case EnvironmentMode.ForceTest:
                return "FORCE_TEST_ENVIRONMENT";
            case EnvironmentMode.ForceProduction:
                return "FORCE_PRODUCTION_ENVIRONMENT";
            default:
                return "USE_CONFIGURATION";
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, keeps only positive ids and drops repeats. For
    /// example, "12, 7;12 x -3" gives 12 and 7. Null or blank input gives an empty list.
    /// </summary>
    private static List<long> ParseIdList(string value)
    {
        return (value ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(GetInt64Value)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Returns the tax rate as a percentage of the tax-exclusive amount. For example, 121 including
    /// and 100 excluding gives 21. An exclusive amount of zero returns 0, which avoids dividing by
    /// zero.
    /// </summary>
    private static decimal GetTaxRate(decimal amountIncludingTax, decimal amountExcludingTax)
    {
        if (amountExcludingTax == 0)
        {
            return 0;
        }

        return (amountIncludingTax - amountExcludingTax) * 100.0M / amountExcludingTax;
    }

    /// <summary>
    /// Load PostFinance Checkout settings for store
    /// </summary>
    /// <param name="storeId">Store id</param>
    public virtual async Task<PostFinanceCheckoutSettings> LoadSettingsAsync(int storeId)
    {
        // Loads the settings for the given store id from the nopCommerce setting service.
        return await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(storeId);
    }

    /// <summary>
    /// Whether API credentials are configured
    /// </summary>
    public virtual bool HasCredentials(PostFinanceCheckoutSettings settings)
    {
        // With null settings, the settings injected at construction are checked. All three values
        // must be present: space id, application user id and authentication key.
        settings ??= _postFinanceCheckoutSettings;
        return settings.SpaceId > 0
               && settings.ApplicationUserId > 0
               && !string.IsNullOrWhiteSpace(settings.AuthenticationKey);
    }

    /// <summary>
    /// Build webhook URL
    /// </summary>
    public virtual async Task<string> GetWebhookUrlAsync(PostFinanceCheckoutSettings settings, int storeId)
    {
        // The base address defaults to the store location of the current request. It is replaced
        // by the target store's configured Url only when a different, existing store with a
        // non-blank Url is requested.
        var location = _webHelper.GetStoreLocation();
        var currentStore = await _storeContext.GetCurrentStoreAsync();
        if (storeId > 0 && storeId != currentStore.Id)
        {
            var store = await _storeService.GetStoreByIdAsync(storeId);
            if (store != null && !string.IsNullOrWhiteSpace(store.Url))
            {
                location = store.Url.Trim();
            }
        }

        // The trailing slash is ensured here and the leading slash is trimmed from the webhook
        // path, so exactly one slash joins the two parts.
        if (!location.EndsWith("/"))
        {
            location += "/";
        }

        // The store id goes into the query string, so for store 3 the address ends in "=3". A
        // storeId of 0 keeps the current location and still appends "=0".
        return location + PostFinanceCheckoutDefaults.WebhookUrl.TrimStart('/') + "?"
               + PostFinanceCheckoutDefaults.WebhookStoreParameter + "="
               + storeId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resolve order currency code and amount.
    /// Supports the nopCommerce multicurrency pair stored on the order.
    /// </summary>
    public virtual async Task<(decimal Amount, Currency Currency, decimal Rate)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency)
    {
        // When multicurrency is disabled or the order has no usable rate, the amount is returned
        // unchanged in the primary store currency with a rate of 1.
        if (!supportMultiCurrency || order.CurrencyRate <= 0)
        {
            var storeCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            return (amount, storeCurrency, 1);
        }

        // Starts from the primary currency and the order's own rate. These values are returned if
        // the customer currency code is blank or cannot be resolved, and in that case the amount
        // is returned unconverted.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var rate = order.CurrencyRate;
        var exchangedAmount = amount;

        // nopCommerce multicurrency storage.
        if (!string.IsNullOrWhiteSpace(order.CustomerCurrencyCode))
        {
            var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            if (customerCurrency != null && !string.IsNullOrWhiteSpace(customerCurrency.CurrencyCode))
            {
                currency = customerCurrency;
                rate = customerCurrency.Rate > 0 ? customerCurrency.Rate : order.CurrencyRate;
                // The amount is converted with the rate stored on the order, not the current rate
                // of the currency. For example, 100 with an order rate of 0.9 gives 90. The rate
                // returned is the currency's current Rate when that is positive, so it can differ
                // from the rate used for the conversion.
                exchangedAmount = _currencyService.ConvertCurrency(amount, order.CurrencyRate);
            }
        }

        return (exchangedAmount, currency, rate);
    }

    /// <summary>
    /// Resolve cart currency code and amount.
    /// For multicurrency support, uses the current customer/store working currency.
    /// Checkout totals are calculated in the store's primary currency, so they must
    /// be converted into the customer/store currency used by the checkout page.
    /// </summary>
    public virtual async Task<(decimal CurrentAmount, decimal PrimaryAmount, Currency CurrentCurrency, decimal Rate, Language Language, Currency PrimaryCurrency)> GetCartAmountAsync(
        IList<ShoppingCartItem> cart,
        Customer customer,
        Store store,
        bool supportMultiCurrency)
    {
        // A missing working currency, or one without a code, falls back to the primary store
        // currency, so the currency returned is the primary one in that case.
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var currentCurrency = await _workContext.GetWorkingCurrencyAsync();
        if (currentCurrency == null || string.IsNullOrWhiteSpace(currentCurrency.CurrencyCode))
        {
            currentCurrency = primaryCurrency;
        }

        var language = await _workContext.GetWorkingLanguageAsync();
        // The cart total comes back in the primary store currency. When no total can be calculated
        // (null), it is treated as 0.
        var primaryAmount = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? 0;

        var currentAmount = primaryAmount;

        // Conversion happens only with multicurrency on. Otherwise the current amount equals the
        // primary amount, even when the working currency is a different one.
        if (supportMultiCurrency && currentCurrency != null)
        {
            currentAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                primaryAmount,
                currentCurrency);
        }

        // The rate stays 1 unless multicurrency is on and the working currency has a positive
        // rate.
        var rate = 1m;
        if (supportMultiCurrency && currentCurrency != null && currentCurrency.Rate > 0)
        {
            rate = currentCurrency.Rate;
        }

        return (currentAmount, primaryAmount, currentCurrency, rate, language, primaryCurrency);
    }

    /// <summary>
    /// Builds one line source per order item, using stored unit prices and the localized product
    /// name in the customer's language. A deleted product is named by its product id instead.
    /// Shipping, discount and payment-fee lines follow, and each has a fixed UniqueId so the
    /// builder can tell the lines apart.
    /// </summary>
    private async Task<List<PostFinanceLineSource>> GetOrderLineSourcesAsync(Order order)
    {
        var sources = new List<PostFinanceLineSource>();
        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "oi" + orderItem.Id,
                Name = product != null
                    ? await _localizationService.GetLocalizedAsync(product, x => x.Name, order.CustomerLanguageId)
                    : orderItem.ProductId.ToString(),
                Quantity = orderItem.Quantity,
                AmountInclTax = orderItem.UnitPriceInclTax,
                AmountExclTax = orderItem.UnitPriceExclTax,
            });
        }

        // A shipping line is added when either shipping amount is positive, so tax-free shipping
        // with a zero inclusive amount is still charged.
        if (order.OrderShippingInclTax > 0 || order.OrderShippingExclTax > 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "shipping",
                Name = order.ShippingMethod,
                Quantity = 1,
                AmountInclTax = order.OrderShippingInclTax,
                AmountExclTax = order.OrderShippingExclTax,
            });
        }

        // The order-level discount is added to both the inclusive and the exclusive figure, while
        // the subtotal discount has separate tax values. The combined discount is sent as one
        // negative line.
        var discountInclTax = order.OrderSubTotalDiscountInclTax + order.OrderDiscount;
        var discountExclTax = order.OrderSubTotalDiscountExclTax + order.OrderDiscount;
        if (discountInclTax > 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "discount",
                Name = "Discount",
                Quantity = 1,
                AmountInclTax = -discountInclTax,
                AmountExclTax = -discountExclTax,
            });
        }

        // A positive payment fee becomes a fee line and a negative one becomes a discount line. A
        // zero fee adds no line.
        if (order.PaymentMethodAdditionalFeeInclTax > 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "payment",
                Name = "Payment Method Fee",
                Quantity = 1,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
            });
        }
        else if (order.PaymentMethodAdditionalFeeInclTax < 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "paymentdiscount",
                Name = "Payment Method Discount",
                Quantity = 1,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
            });
        }

        return sources;
    }

    /// <summary>
    /// The amount passed in is the total actually charged, and it goes to the builder together with
    /// the line sources. The rate argument is not used; the builder always receives 1.
    /// </summary>
    private async Task<List<PostFinanceLineItemCreate>> BuildLineItemsFromOrderAsync(Order order, string currencyCode, decimal rate, decimal amount)
    {
        // Keep line totals aligned with the real order total.
        var sources = await GetOrderLineSourcesAsync(order);
        return PostFinanceLineItemBuilder.Build(
            sources,
            1,
            amount,
            currencyCode,
            "PostFinance order item");
    }

    /// <summary>
    /// Fallback used when the detailed lines are rejected: one line carrying the whole amount,
    /// identified by "oC" followed by the order number.
    /// </summary>
    private static List<PostFinanceLineItemCreate> BuildSingleOrderLine(Order order, decimal amount, string currencyCode)
    {
        return PostFinanceLineItemBuilder.BuildSingleLine("oC" + order.CustomOrderNumber, amount, currencyCode);
    }

    /// <summary>
    /// Returns null when in-store pickup is disabled or there is no customer. Otherwise it reads
    /// the pickup point the customer selected for the store from generic attributes.
    /// </summary>
    private async Task<PickupPoint> GetPickupPoint(Customer customer, int storeId)
    {
        if (!_shippingSettings.AllowPickupInStore || customer == null)
        {
            return null;
        }

        return await _genericAttributeService.GetAttributeAsync<PickupPoint>(
            customer,
            NopCustomerDefaults.SelectedPickupPointAttribute,
            storeId);
    }

    /// <summary>
    /// Build API addresses from nopCommerce address entity
    /// </summary>
    private async Task<PostFinanceAddressCreate> BuildApiAddressAsync(Address address)
    {
        // A missing country or state id is looked up as 0, which leaves Country and PostalState
        // null when no entity is found.
        var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
        var state = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);

        return new PostFinanceAddressCreate
        {
            City = NormalizeOptional(address.City),
            Country = country?.TwoLetterIsoCode,
            FamilyName = NormalizeOptional(address.LastName),
            GivenName = NormalizeOptional(address.FirstName),
            OrganizationName = NormalizeOptional(address.Company),
            Postcode = NormalizeOptional(address.ZipPostalCode),
            Street = NormalizeOptional(address.Address1),
            PostalState = state?.Name
        };
    }

    /// <summary>
    /// Turns blank or whitespace-only strings into null, so empty address parts are sent as null
    /// rather than empty text.
    /// </summary>
    private static string NormalizeOptional(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Build line sources from a shopping cart.
    /// </summary>
    private async Task<List<PostFinanceLineSource>> GetCartLineSourcesAsync(
        IList<ShoppingCartItem> cart,
        Customer customer,
        int storeId,
        int languageId)
    {
        var sources = new List<PostFinanceLineSource>();
        foreach (var cartItem in cart)
        {
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
            if (product == null)
            {
                continue;
            }

            var unitPrice = await _shoppingCartService.GetUnitPriceAsync(cartItem);
            var (unitPriceInclTax, _) = await _taxService.GetProductPriceAsync(product, unitPrice, true, customer);
            var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, unitPrice, false, customer);

            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "oi" + cartItem.Id,
                Name = await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId),
                Quantity = cartItem.Quantity,
                AmountInclTax = unitPriceInclTax,
                AmountExclTax = unitPriceExclTax,
            });
        }

        // The shipping totals are calculated twice, once for the tax-inclusive element of the
        // tuple and once for the tax-exclusive one. Unlike the order version, only a positive
        // inclusive amount adds a shipping line.
        var (shippingInclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        var (_, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        if ((shippingInclTax ?? 0) > 0)
        {
            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
                customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute,
                storeId);

            sources.Add(new PostFinanceLineSource()
            {
                UniqueId = "shipping",
                Name = shippingOption?.Name ?? string.Empty,
                Quantity = 1,
                AmountInclTax = shippingInclTax ?? 0,
                AmountExclTax = shippingExclTax ?? 0,
            });
        }

        var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            NopCustomerDefaults.SelectedPaymentMethodAttribute,
            storeId);
        // Without a selected payment method no fee can be calculated, so no fee or discount line
        // is added.
        if (!string.IsNullOrEmpty(paymentMethodSystemName))
        {
            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            var (feeInclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, true, customer);
            var (feeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);

            if (feeInclTax > 0)
            {
                sources.Add(new PostFinanceLineSource()
                {
                    UniqueId = "payment",
                    Name = "Payment Method Fee",
                    Quantity = 1,
                    AmountInclTax = feeInclTax,
                    AmountExclTax = feeExclTax,
                });
            }
            else if (feeInclTax < 0)
            {
                sources.Add(new PostFinanceLineSource()
                {
                    UniqueId = "paymentdiscount",
                    Name = "Payment Method Discount",
                    Quantity = 1,
                    AmountInclTax = feeInclTax,
                    AmountExclTax = feeExclTax,
                });
            }
        }

        return sources;
    }

    /// <summary>
    /// Line items are built from the cart's sources against the amount to be charged. As with
    /// orders, the rate argument is not used and 1 is passed.
    /// </summary>
    private async Task<List<PostFinanceLineItemCreate>> BuildLineItemsFromCartAsync(
        IList<ShoppingCartItem> cart,
        Customer customer,
        int storeId,
        int languageId,
        string currencyCode,
        decimal rate,
        decimal amount)
    {
        var sources = await GetCartLineSourcesAsync(cart, customer, storeId, languageId);
        return PostFinanceLineItemBuilder.Build(
            sources,
            1,
            amount,
            currencyCode,
            "PostFinance cart item");
    }

    /// <summary>
    /// Single-line fallback for carts, identified by "oC" followed by the given reference.
    /// </summary>
    private static List<PostFinanceLineItemCreate> BuildSingleCartLine(string reference, decimal amount, string currencyCode)
    {
        return PostFinanceLineItemBuilder.BuildSingleLine("oC" + reference, amount, currencyCode);
    }

    private static bool RequiresPayerConfirmChoice(PostFinanceTransactionCreate request)
    {
        if (request.LineItems == null)
        {
            return false;
        }

        return request.LineItems.Any(l => !string.Equals(l.UniqueId, "", StringComparison.Ordinal));
    }

    /// <summary>
    /// An empty or null list of allowed payment method configurations becomes null, so the request
    /// carries no restriction instead of an empty list. Retries and auto-confirmation are always
    /// enabled, and the customer is always marked virtually present.
    /// </summary>
    private static PostFinanceTransactionCreate CreateTransactionRequest(PostFinanceCheckoutSettings settings, List<long> allowedPaymentMethodConfigurations)
    {
        return new PostFinanceTransactionCreate
        {
            CompletionBehavior = GetTransactMode(settings),
            AllowedPaymentMethodConfigurations = allowedPaymentMethodConfigurations != null && allowedPaymentMethodConfigurations.Any()
                ? allowedPaymentMethodConfigurations
                : null,
            ChargeRetryEnabled = true,
            AutoConfirmationEnabled = true,
            EmailsDisabled = settings.DisableProviderEmails,
            EnvironmentSelectionStrategy = GetEnvironmentStrategy(settings),
            CustomersPresence = "VIRTUAL_PRESENT"
        };
    }

    /// <summary>
    /// Create the transaction and persist linking metadata.
    /// </summary>
    private async Task<PostFinanceTransaction> CreateTransactionAsync(
        PostFinanceTransactionCreate request,
        PostFinanceCheckoutSettings settings,
        Order order,
        decimal amount,
        string currencyCode)
    {
        // First attempt: full items + taxes. If PostFinance rejects optional fields, retry with a simpler order.
        request.LineItems = await BuildLineItemsFromOrderAsync(order, currencyCode, 1, amount);

        var created = await CreateTransactionAsync(
            request,
            settings,
            order.CustomOrderNumber,
            () => BuildSingleOrderLine(order, amount, currencyCode));

        // The id is stored as invariant text, so it can be read back later with GetInt64Value.
        order.AuthorizationTransactionId = FormatInt64(created.Id);

        await _orderService.UpdateOrderAsync(order);

        await LogDebugAsync($"CreateTransaction success. OrderId={order.Id}, TransactionId={created.Id}, State={created.State}, SuccessUrl={request.SuccessUrl}, FailedUrl={request.FailedUrl}");
        return created;
    }

    /// <summary>
    /// Create the transaction; when PostFinance rejects the line items, retry once with a single line.
    /// </summary>
    private async Task<PostFinanceTransaction> CreateTransactionAsync(
        PostFinanceTransactionCreate request,
        PostFinanceCheckoutSettings settings,
        string reference,
        Func<List<PostFinanceLineItemCreate>> singleLine)
    {
        // First attempt: full items + taxes. If PostFinance rejects optional fields, retry with a simpler order.
        PostFinanceTransaction created;
        // Only validation errors trigger the retry. Any other exception, or a second failure on
        // the retry, goes to the caller.
        try
        {
            created = await _apiClient.CreateTransactionAsync(request, settings);
        }
        catch (PostFinanceException ex) when (ex.IsValidation)
        {
            await _logger.WarningAsync($"PostFinance rejected the transaction for {reference}: {ex.Message} Retrying with a single line item.");
            // The fallback is built only at this point through the delegate. It replaces LineItems
            // on the caller's request object, so after a retry the caller sees the single line.
            request.LineItems = singleLine();
            created = await _apiClient.CreateTransactionAsync(request, settings);
        }

        await LogDebugAsync($"CreateTransaction success. Reference={reference}, TransactionId={created?.Id}, State={created?.State}, SuccessUrl={request.SuccessUrl}, FailedUrl={request.FailedUrl}");
        return created;
    }

    /// <summary>
    /// Create transaction from an order.
    /// </summary>
    public virtual async Task<PostFinanceTransaction> CreateTransactionForOrderAsync(
        Order order,
        Customer customer,
        Store store,
        string successUrl,
        string failedUrl)
    {
        // Delegates to the order overload that takes customer and store data, passing null for the
        // third and fourth arguments together with the two return addresses.
        return await CreateTransactionAsync(order, customer, null, null, successUrl, failedUrl);
    }
}
