using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Data;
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
    private readonly PostFinanceCheckoutSettings _customerSettings;
    private readonly bool _customerDebugLogging;
    private readonly ZENDATRALogger _zendatraLogger;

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
        _customerSettings = postFinanceCheckoutSettings;
        _customerDebugLogging = postFinanceCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    private Task LogDebugAsync(string message)
    {
        if (!_customerDebugLogging)
        {
            return Task.CompletedTask;
        }

        return _zendatraLogger.InsertLogAsync(_logger, "[PostFinanceCheckout debug] " + message);
    }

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

        return id > 0 ? id : 0;
    }

    private static bool IsValidInt64(string value)
    {
        return GetInt64Value(value) != 0;
    }

    private static bool HasInt64Value(string value, long id)
    {
        return id > 0 && GetInt64Value(value) == id;
    }

    private static string FormatInt64(long id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    private static string FormatUtcTimestamp(DateTime? value)
    {
        if (!value.HasValue)
        {
            return string.Empty;
        }

        return value.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
    }

    private static string FormatAmount(decimal value, string currencyCode)
    {
        return PostFinanceAmountHelper.Format(value, currencyCode);
    }

    private static bool IsConfirmableStatus(PaymentStatus status)
    {
        return status == PaymentStatus.Paid
               || status == PaymentStatus.PartiallyRefunded
               || status == PaymentStatus.Refunded;
    }

    private static bool IsSuccessfullyPaidState(PostFinanceTransactionState state)
    {
        return state == PostFinanceTransactionState.Authorized
               || state == PostFinanceTransactionState.Completed
               || state == PostFinanceTransactionState.Fulfill;
    }

    private static bool IsCompleteDoneState(PostFinanceTransactionState state)
    {
        return state == PostFinanceTransactionState.Completed
               || state == PostFinanceTransactionState.Fulfill;
    }

    private static string GetNormalizedTransactionState(PostFinanceTransaction transaction)
    {
        return (transaction?.State ?? string.Empty).Trim().ToUpperInvariant();
    }

    private string BuildMerchantReference(PostFinanceCheckoutSettings settings, string orderNumber)
    {
        var description = string.IsNullOrWhiteSpace(settings.Description) ? "" : settings.Description;
        var reference = description.Contains("")
            ? description.Replace("", orderNumber ?? string.Empty)
            : (description + "" + orderNumber).Trim();

        return PostFinanceAmountHelper.SanitizeAscii(reference, PostFinanceCheckoutDefaults.MerchantReferenceMaxLength);
    }

    private static string GetTransactMode(PostFinanceCheckoutSettings settings)
    {
        if (settings.TransactMode != TransactMode.Authorize)
        {
            return "";
        }

        return "";
    }

    private static string GetEnvironmentStrategy(PostFinanceCheckoutSettings settings)
    {
        switch (settings.EnvironmentMode)
        {
            case EnvironmentMode.ForceTest:
                return "";
            case EnvironmentMode.ForceProduction:
                return "";
            default:
                return "";
        }
    }

    private static List<long> ParseIdList(string value)
    {
        return (value ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(GetInt64Value)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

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
        return await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(storeId);
    }

    /// <summary>
    /// Whether API credentials are configured
    /// </summary>
    public virtual bool HasCredentials(PostFinanceCheckoutSettings settings)
    {
        settings ??= _customerSettings;
        return settings.SpaceId > 0
               && settings.ApplicationUserId > 0
               && !string.IsNullOrWhiteSpace(settings.AuthenticationKey);
    }

    /// <summary>
    /// Build webhook URL
    /// </summary>
    public virtual async Task<string> GetWebhookUrlAsync(PostFinanceCheckoutSettings settings, int storeId)
    {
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

        if (!location.EndsWith("/"))
        {
            location += "/";
        }

        return location + PostFinanceCheckoutDefaults.WebhookUrl + "?"
               + PostFinanceCheckoutDefaults.WebhookStoreParameter + "="
               + storeId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resolve order currency code and amount.
    /// Supports the nopCommerce multicurrency pair stored on the order.
    /// </summary>
    public virtual async Task<(decimal Amount, Currency Currency, decimal Rate)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency)
    {
        if (!supportMultiCurrency || order.CurrencyRate <= 0)
        {
            var storeCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            return (amount, storeCurrency, 1);
        }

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
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var currentCurrency = await _workContext.GetWorkingCurrencyAsync();
        if (currentCurrency == null || string.IsNullOrWhiteSpace(currentCurrency.CurrencyCode))
        {
            currentCurrency = primaryCurrency;
        }

        var language = await _workContext.GetWorkingLanguageAsync();
        var primaryAmount = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? 0;

        var currentAmount = primaryAmount;

        if (supportMultiCurrency && currentCurrency != null)
        {
            currentAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
                primaryAmount,
                currentCurrency);
        }

        var rate = 1m;
        if (supportMultiCurrency && currentCurrency != null && currentCurrency.Rate > 0)
        {
            rate = currentCurrency.Rate;
        }

        return (currentAmount, primaryAmount, currentCurrency, rate, language, primaryCurrency);
    }

    private async Task<List<PostFinanceLineSource>> GetOrderLineSourcesAsync(Order order)
    {
        var sources = new List<PostFinanceLineSource>();
        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

            sources.Add(new PostFinanceLineSource()
            {
                Id = "oi" + orderItem.Id,
                Name = product != null
                    ? await _localizationService.GetLocalizedAsync(product, x => x.Name, order.CustomerLanguageId)
                    : orderItem.ProductId.ToString(),
                ProductId = orderItem.ProductId.ToString(),
                Quantity = orderItem.Quantity,
                AmountIncludingTax = orderItem.UnitPriceInclTax,
                AmountExcludingTax = orderItem.UnitPriceExclTax,
                TaxRate = GetTaxRate(orderItem.UnitPriceInclTax, orderItem.UnitPriceExclTax)
            });
        }

        if (order.OrderShippingInclTax > 0 || order.OrderShippingExclTax > 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                Id = "shipping",
                Name = order.ShippingMethod,
                Quantity = 1,
                AmountIncludingTax = order.OrderShippingInclTax,
                AmountExcludingTax = order.OrderShippingExclTax,
                TaxRate = GetTaxRate(order.OrderShippingInclTax, order.OrderShippingExclTax)
            });
        }

        var discountInclTax = order.OrderSubTotalDiscountInclTax + order.OrderDiscount;
        var discountExclTax = order.OrderSubTotalDiscountExclTax + order.OrderDiscount;
        if (discountInclTax > 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                Id = "discount",
                Name = "Discount",
                Quantity = 1,
                AmountIncludingTax = -discountInclTax,
                AmountExcludingTax = -discountExclTax,
                TaxRate = GetTaxRate(discountInclTax, discountExclTax)
            });
        }

        if (order.PaymentMethodAdditionalFeeInclTax > 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                Id = "payment",
                Name = "Payment Method Fee",
                Quantity = 1,
                AmountIncludingTax = order.PaymentMethodAdditionalFeeInclTax,
                AmountExcludingTax = order.PaymentMethodAdditionalFeeExclTax,
                TaxRate = GetTaxRate(order.PaymentMethodAdditionalFeeInclTax, order.PaymentMethodAdditionalFeeExclTax)
            });
        }
        else if (order.PaymentMethodAdditionalFeeInclTax < 0)
        {
            sources.Add(new PostFinanceLineSource()
            {
                Id = "paymentdiscount",
                Name = "Payment Method Discount",
                Quantity = 1,
                AmountIncludingTax = order.PaymentMethodAdditionalFeeInclTax,
                AmountExcludingTax = order.PaymentMethodAdditionalFeeExclTax,
                TaxRate = GetTaxRate(order.PaymentMethodAdditionalFeeInclTax, order.PaymentMethodAdditionalFeeExclTax)
            });
        }

        return sources;
    }

    private async Task<List<PostFinanceLineItemCreate>> BuildLineItemsFromOrderAsync(Order order, string currencyCode, decimal rate, decimal amount)
    {
        // Keep line totals aligned with the real order total.
        var sources = await GetOrderLineSourcesAsync(order);
        return PostFinanceLineItemBuilder.BuildFromSources(
            sources,
            amount,
            currencyCode,
            null,
            1,
            false,
            "PostFinance order item");
    }

    private static List<PostFinanceLineItemCreate> BuildSingleOrderLine(Order order, decimal amount, string currencyCode)
    {
        return PostFinanceLineItemBuilder.BuildSingleLine("oC" + order.CustomOrderNumber, amount, currencyCode);
    }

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

    private async Task<string> GetLanguageByIdAsync(int languageId)
    {
        if (languageId <= 0)
        {
            return await _staticCacheManager.GetAsync<string>(_staticCacheManager.PrepareKeyForShortTermCache(PostFinanceCheckoutDefaults.LanguagesByIdCacheKeyKey, languageId), async () =>
            {
                return (await _languageService.GetAllLanguagesAsync()).OrderBy(x => x.Id).FirstOrDefault()?.LanguageCulture.Substring(0, 2) ?? "en";
            });
        }
        else
        {
            return await _staticCacheManager.GetAsync<string>(_staticCacheManager.PrepareKeyForShortTermCache(PostFinanceCheckoutDefaults.LanguagesByIdCacheKeyKey, languageId), async () =>
            {
                return (await _languageService.GetLanguageByIdAsync(languageId))?.LanguageCulture.Substring(0, 2) ?? "en";
            });
        }
    }

    /// <summary>
    /// Build API addresses from nopCommerce address entity
    /// </summary>
    private async Task<PostFinanceAddressCreate> BuildApiAddressAsync(Address address)
    {
        var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
        var state = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);

        return new PostFinanceAddressCreate
        {
            City = NormalizeOptional(address.City),
            Country = country?.TwoLetterIsoCode ?? NormalizeOptional(PostFinanceCheckoutDefaults.DefaultAddressCountry),
            FamilyName = NormalizeOptional(address.LastName),
            GivenName = NormalizeOptional(address.FirstName),
            OrganizationName = NormalizeOptional(address.Company),
            PostCode = NormalizeOptional(address.ZipPostalCode),
            PostBoxNumber = NormalizeOptional(address.Address2),
            Street = NormalizeOptional(address.Address1),
            State = state?.Name
        };
    }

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

            var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(cartItem, true);
            var (unitPriceInclTax, _) = await _taxService.GetProductPriceAsync(product, unitPrice, true, customer);
            var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, unitPrice, false, customer);

            sources.Add(new PostFinanceLineSource()
            {
                Id = "oi" + cartItem.Id,
                Name = await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId),
                ProductId = cartItem.ProductId.ToString(),
                Quantity = cartItem.Quantity,
                AmountIncludingTax = unitPriceInclTax,
                AmountExcludingTax = unitPriceExclTax,
                TaxRate = GetTaxRate(unitPriceInclTax, unitPriceExclTax)
            });
        }

        var (shippingInclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, true);
        var (shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
        if ((shippingInclTax ?? 0) > 0)
        {
            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
                customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute,
                storeId);

            sources.Add(new PostFinanceLineSource()
            {
                Id = "shipping",
                Name = shippingOption?.Name ?? string.Empty,
                Quantity = 1,
                AmountIncludingTax = shippingInclTax ?? 0,
                AmountExcludingTax = shippingExclTax ?? 0,
                TaxRate = GetTaxRate(shippingInclTax ?? 0, shippingExclTax ?? 0)
            });
        }

        var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            NopCustomerDefaults.SelectedPaymentMethodAttribute,
            storeId);
        if (!string.IsNullOrEmpty(paymentMethodSystemName))
        {
            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            var (feeInclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, true, customer);
            var (feeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);

            if (feeInclTax > 0)
            {
                sources.Add(new PostFinanceLineSource()
                {
                    Id = "payment",
                    Name = "Payment Method Fee",
                    Quantity = 1,
                    AmountIncludingTax = feeInclTax,
                    AmountExcludingTax = feeExclTax,
                    TaxRate = GetTaxRate(feeInclTax, feeExclTax)
                });
            }
            else if (feeInclTax < 0)
            {
                sources.Add(new PostFinanceLineSource()
                {
                    Id = "paymentdiscount",
                    Name = "Payment Method Discount",
                    Quantity = 1,
                    AmountIncludingTax = feeInclTax,
                    AmountExcludingTax = feeExclTax,
                    TaxRate = GetTaxRate(feeInclTax, feeExclTax)
                });
            }
        }

        return sources;
    }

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
        return PostFinanceLineItemBuilder.BuildFromSources(
            sources,
            amount,
            currencyCode,
            null,
            1,
            false,
            "PostFinance cart item");
    }

    private static List<PostFinanceLineItemCreate> BuildSingleCartLine(string orderGuid, decimal amount, string currencyCode)
    {
        return PostFinanceLineItemBuilder.BuildSingleLine("oC" + orderGuid, amount, currencyCode);
    }

    private static bool RequiresPayerConfirmChoice(PostFinanceTransactionCreate request)
    {
        if (request.LineItems == null)
        {
            return false;
        }

        return request.LineItems.Any(l => !string.Equals(l.UniqueId, "", StringComparison.Ordinal));
    }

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
            CustomersPresence = ""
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
        // Keep required fields, drop unexpected blanks before API submit.
        NormalizeOptionalFields(request);

        // First attempt: full items + taxes. If PostFinance rejects optional fields, retry with a simpler order.
        request.LineItems = await BuildLineItemsFromOrderAsync(order, currencyCode, 1, amount);

        var created = await CreateTransactionWithFallbackAsync(
            request,
            settings,
            PostFinanceCheckoutDefaults.TransactionReferencePrefix + order.Id + PostFinanceCheckoutDefaults.TransactionReferenceSeparator + order.OrderGuid.ToString("N"),
            () => BuildSingleOrderLine(order, amount, currencyCode));

        order.AuthorizationTransactionId = FormatInt64(created.Id ?? 0);

        await _orderService.UpdateOrderAsync(order);

        if (created.AllowedPaymentMethodConfigurations != null && created.AllowedPaymentMethodConfigurations.Any())
        {
            await _genericAttributeService.SaveAttributeAsync(
                order,
                PostFinanceCheckoutDefaults.OrderAllowedPaymentMethodsAttribute,
                JsonConvert.SerializeObject(created.AllowedPaymentMethodConfigurations),
                order.StoreId);
        }

        await LogDebugAsync($"CreateTransaction success. OrderId={order.Id}, TransactionId={created.Id}, State={created.State}, SuccessUrl={request.SuccessUrl}, FailedUrl={request.FailedUrl}");
        return created;
    }

    /// <summary>
    /// Create transaction from an order, creates the customer and link if missing.
    /// </summary>
    public virtual async Task<PostFinanceTransaction> CreateTransactionForOrderAsync(
        Order order,
        Customer customer,
        Store store,
        string successUrl,
        string failedUrl)
    {
        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            throw new InvalidOperationException("Payment provider is not configured.");
        }

        // 1. Reserve or create the provider customer before the transaction.
        var linkedCustomerId = await EnsureCustomerForOrderAsync(
            order,
            customer,
            order.StoreId,
            settings);

        if (settings.CreateCustomersSynced && linkedCustomerId <= 0)
        {
            throw new InvalidOperationException(
                "Could not create or resolve a provider customer. Check SpaceId and API credentials.");
        }

        // 2. Build the shared transaction payload.
        var (amount, currency, rate) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, true);
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

        var request = CreateTransactionRequest(settings, null);
        request.CustomerId = linkedCustomerId > 0 ? linkedCustomerId : null;
        request.CustomerLanguage = await GetLanguageByIdAsync(customer?.LanguageId ?? order.CustomerLanguageId);
        request.SuccessUrl = successUrl;
        request.FailedUrl = failedUrl;
        request.BillingAddress = await BuildApiAddressAsync(billingAddress);
        request.CustomerEmailAddress = billingAddress?.Email ?? customer?.Email;

        // 3. Shipping address for transaction display.
        if (order.PickupInStore && order.PickupAddressId.HasValue)
        {
            request.ShippingAddress = await BuildApiAddressAsync(await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value));
        }
        else if (order.ShippingAddressId.HasValue)
        {
            request.ShippingAddress = await BuildApiAddressAsync(await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value));
        }

        return await CreateTransactionAsync(
            request,
            settings,
            order,
            amount,
            currency.CurrencyCode);
    }
}
