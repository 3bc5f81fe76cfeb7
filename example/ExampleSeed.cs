using MelveVo.Plugin.Payments.PostFinanceCheckout;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Example;

/// <summary>
/// What the example shop holds at start: one store, a language, currencies, a customer with a Swiss billing address,
/// two products in the customer's cart, and the plugin installed. The plugin settings stay as Install leaves them
/// unless the section Example:PostFinanceCheckout names some (e.g. SpaceId, ApplicationUserId, AuthenticationKey).
/// </summary>
public static class ExampleSeed
{
    public const string StoreUrlKey = "Example:StoreUrl";
    public const string PluginSettingsSection = "Example:PostFinanceCheckout";

    public static async Task SeedAsync(WebApplication app)
    {
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;

        //services resolved through EngineContext come from this scope, as during a request
        var httpContextAccessor = services.GetRequiredService<IHttpContextAccessor>();
        var storeUrl = new Uri(app.Configuration[StoreUrlKey] ?? "http://127.0.0.1:5080/");
        var httpContext = new DefaultHttpContext { RequestServices = services };
        httpContext.Request.Scheme = storeUrl.Scheme;
        httpContext.Request.Host = new HostString(storeUrl.Authority);
        httpContextAccessor.HttpContext = httpContext;

        try
        {
            await SeedShopAsync(services, storeUrl);
            await InstallPluginAsync(services, app.Configuration);
        }
        finally
        {
            httpContextAccessor.HttpContext = null;
        }
    }

    private static async Task SeedShopAsync(IServiceProvider services, Uri storeUrl)
    {
        var settingService = services.GetRequiredService<ISettingService>();

        //currencies: CHF is the primary one
        var currencyService = services.GetRequiredService<ICurrencyService>();
        var chf = new Currency
        {
            Name = "Swiss franc",
            CurrencyCode = "CHF",
            Rate = 1m,
            DisplayLocale = "de-CH",
            Published = true,
            DisplayOrder = 1
        };
        await currencyService.InsertCurrencyAsync(chf);
        await currencyService.InsertCurrencyAsync(new Currency
        {
            Name = "Euro",
            CurrencyCode = "EUR",
            Rate = 1.07m,
            DisplayLocale = "de-DE",
            Published = true,
            DisplayOrder = 2
        });
        await settingService.SaveSettingAsync(new CurrencySettings
        {
            PrimaryStoreCurrencyId = chf.Id
        });

        var language = new Language
        {
            LanguageCulture = "en-US",
            DefaultCurrencyId = chf.Id,
            Published = true,
            DisplayOrder = 1
        };
        await services.GetRequiredService<ILanguageService>().InsertLanguageAsync(language);

        var store = new Store
        {
            Url = storeUrl.ToString(),
            Hosts = storeUrl.Host,
            DefaultLanguageId = language.Id,
            DisplayOrder = 1
        };
        await services.GetRequiredService<IStoreService>().InsertStoreAsync(store);

        var switzerland = new Country
        {
            Name = "Switzerland",
            TwoLetterIsoCode = "CH"
        };
        await services.GetRequiredService<ICountryService>().InsertCountryAsync(switzerland);

        //the customer (the stand-in's work context takes the first active customer as the current one)
        var addressService = services.GetRequiredService<IAddressService>();
        var billingAddress = new Address
        {
            FirstName = "Anna",
            LastName = "Muster",
            Email = "anna.muster@example.com",
            CountryId = switzerland.Id,
            City = "Bern",
            Address1 = "Bundesplatz 3",
            ZipPostalCode = "3005",
            PhoneNumber = "+41 31 000 00 00",
            CreatedOnUtc = DateTime.UtcNow
        };
        await addressService.InsertAddressAsync(billingAddress);
        var shippingAddress = addressService.CloneAddress(billingAddress);
        await addressService.InsertAddressAsync(shippingAddress);

        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Username = billingAddress.Email,
            Email = billingAddress.Email,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            LanguageId = language.Id,
            CurrencyId = chf.Id,
            Active = true,
            CreatedOnUtc = DateTime.UtcNow
        };
        await services.GetRequiredService<ICustomerService>().InsertCustomerAsync(customer);

        //the stand-in admin needs no login: the customer may use the admin pages
        var permissionService = services.GetRequiredService<IPermissionService>();
        await permissionService.InsertPermissionGrantAsync(StandardPermission.Security.ACCESS_ADMIN_PANEL, customer);
        await permissionService.InsertPermissionGrantAsync(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS, customer);

        //two products, one shipped, and the shipping option the checkout's shipping step would have saved
        var productService = services.GetRequiredService<IProductService>();
        var boots = new Product
        {
            Name = "Hiking boots",
            ShortDescription = "Waterproof leather hiking boots",
            Sku = "BOOTS-01",
            Price = 149.00m,
            IsShipEnabled = true,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10,
            Published = true
        };
        var voucher = new Product
        {
            Name = "Gift voucher",
            ShortDescription = "Gift voucher sent by e-mail",
            Sku = "VOUCHER-50",
            Price = 50.00m,
            IsShipEnabled = false,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10,
            Published = true
        };
        await productService.InsertProductAsync(boots);
        await productService.InsertProductAsync(voucher);

        var genericAttributeService = services.GetRequiredService<IGenericAttributeService>();
        await genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, new ShippingOption
        {
            Name = "Standard",
            Rate = 9.00m,
            ShippingRateComputationMethodSystemName = "Shipping.FixedByWeightByTotal"
        }, store.Id);

        var shoppingCartService = services.GetRequiredService<IShoppingCartService>();
        foreach (var (product, quantity) in new[] { (boots, 1), (voucher, 2) })
        {
            var warnings = await shoppingCartService.AddToCartAsync(customer, product, ShoppingCartType.ShoppingCart, store.Id, quantity: quantity);
            if (warnings.Any())
                throw new InvalidOperationException($"{product.Name} could not be added to the cart: {string.Join(" ", warnings)}");
        }
    }

    private static async Task InstallPluginAsync(IServiceProvider services, IConfiguration configuration)
    {
        await services.GetRequiredService<IPluginService>().InstallPluginAsync(PluginLog.SystemName);

        var pluginSettings = configuration.GetSection(PluginSettingsSection);
        if (!pluginSettings.Exists())
            return;

        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<PostFinanceCheckoutSettings>();
        pluginSettings.Bind(settings);
        await settingService.SaveSettingAsync(settings);
    }
}
