// Stand-in for nopCommerce: Nop.Web.Framework.WebWorkContext (IWorkContext).
// Current customer: the one whose CustomerGuid is in the ".Nop.Customer" cookie, else the first customer (a new guest
// when there is none); the cookie is then set. Working language: the customer's, else the store's default, else the
// first published one. Working currency: the customer's, else the language's default, else the primary store currency,
// else the first published one.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Web.Framework;

public partial class WebWorkContext : IWorkContext
{
    public const string CustomerCookieName = ".Nop.Customer";

    private readonly CurrencySettings _currencySettings;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILanguageService _languageService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreMappingService _storeMappingService;

    private Customer _cachedCustomer;
    private Language _cachedLanguage;
    private Currency _cachedCurrency;

    public WebWorkContext(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IHttpContextAccessor httpContextAccessor,
        ILanguageService languageService,
        IStoreContext storeContext,
        IStoreMappingService storeMappingService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _customerService = customerService;
        _httpContextAccessor = httpContextAccessor;
        _languageService = languageService;
        _storeContext = storeContext;
        _storeMappingService = storeMappingService;
    }

    protected virtual void SetCustomerCookie(Guid customerGuid)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null || httpContext.Response.HasStarted)
            return;

        httpContext.Response.Cookies.Append(CustomerCookieName, customerGuid.ToString(), new CookieOptions
        {
            HttpOnly = true,
            IsEssential = true,
            Expires = DateTimeOffset.UtcNow.AddYears(1),
            Secure = httpContext.Request.IsHttps
        });
    }

    protected virtual async Task<Customer> CreateGuestAsync()
    {
        // nopCommerce makes guests through its guest insert, which also gives them the Guests
        // role; this stub only inserts a bare active customer with a new guid and no role.
        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Active = true,
            CreatedOnUtc = DateTime.UtcNow
        };
        await _customerService.InsertCustomerAsync(customer);

        return customer;
    }

    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_cachedCustomer != null)
            return _cachedCustomer;

        Customer customer = null;
        var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[CustomerCookieName];
        if (Guid.TryParse(cookie, out var customerGuid))
            customer = await _customerService.GetCustomerByGuidAsync(customerGuid);

        if (customer == null || customer.Deleted || !customer.Active)
            customer = (await _customerService.GetAllCustomersAsync()).FirstOrDefault(c => c.Active) ?? await CreateGuestAsync();

        if (cookie != customer.CustomerGuid.ToString())
            SetCustomerCookie(customer.CustomerGuid);

        _cachedCustomer = customer;

        return _cachedCustomer;
    }

    public virtual async Task SetCurrentCustomerAsync(Customer customer = null)
    {
        customer ??= await CreateGuestAsync();
        SetCustomerCookie(customer.CustomerGuid);

        _cachedCustomer = customer;
        _cachedLanguage = null;
        _cachedCurrency = null;
    }

    public virtual async Task<Language> GetWorkingLanguageAsync()
    {
        if (_cachedLanguage != null)
            return _cachedLanguage;

        var store = await _storeContext.GetCurrentStoreAsync();
        var storeId = store?.Id ?? 0;
        var customer = await GetCurrentCustomerAsync();

        // Unlike nopCommerce with those settings on, no language is taken from the URL or detected
        // from the browser; the search starts at the customer's saved language id.
        var language = await _languageService.GetLanguageByIdAsync(customer.LanguageId ?? 0);
        if (language == null || !language.Published || !await _storeMappingService.AuthorizeAsync(language, storeId))
            language = await _languageService.GetLanguageByIdAsync(store?.DefaultLanguageId ?? 0);
        if (language == null || !language.Published)
            language = (await _languageService.GetAllLanguagesAsync(storeId: storeId)).FirstOrDefault();

        _cachedLanguage = language;

        return _cachedLanguage;
    }

    public virtual async Task SetWorkingLanguageAsync(Language language)
    {
        var customer = await GetCurrentCustomerAsync();
        customer.LanguageId = language?.Id;
        await _customerService.UpdateCustomerAsync(customer);

        _cachedLanguage = null;
        _cachedCurrency = null;
    }

    public virtual async Task<Currency> GetWorkingCurrencyAsync()
    {
        if (_cachedCurrency != null)
            return _cachedCurrency;

        var storeId = (await _storeContext.GetCurrentStoreAsync())?.Id ?? 0;
        var customer = await GetCurrentCustomerAsync();

        var currency = await _currencyService.GetCurrencyByIdAsync(customer.CurrencyId ?? 0);
        if (currency == null || !currency.Published || !await _storeMappingService.AuthorizeAsync(currency, storeId))
            currency = await _currencyService.GetCurrencyByIdAsync((await GetWorkingLanguageAsync())?.DefaultCurrencyId ?? 0);
        if (currency == null || !currency.Published)
            currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (currency == null || !currency.Published)
            currency = (await _currencyService.GetAllCurrenciesAsync(storeId: storeId)).FirstOrDefault();

        _cachedCurrency = currency;

        return _cachedCurrency;
    }

    public virtual async Task SetWorkingCurrencyAsync(Currency currency)
    {
        var customer = await GetCurrentCustomerAsync();
        customer.CurrencyId = currency?.Id;
        await _customerService.UpdateCustomerAsync(customer);

        _cachedCurrency = null;
    }
}
