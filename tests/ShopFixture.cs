extern alias Example;

using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.PostFinanceCheckout;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using PostFinanceCheckout.Stub;

namespace PostFinanceCheckout.Tests;

/// <summary>All tests that run through the example host share one host and one API stand-in, one test at a time.</summary>
[CollectionDefinition(Name)]
public class ShopCollection : ICollectionFixture<ShopFixture>
{
    public const string Name = "Shop";
}

/// <summary>The example host on a real loopback port (the API stand-in posts webhooks back to it).</summary>
public sealed class ExampleHost(string address, string apiAddress) : WebApplicationFactory<Example::Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("PostFinanceStandIn:ApiAddress", apiAddress);
        builder.UseSetting("Example:StoreUrl", address + "/");
        builder.UseSetting("Example:PostFinanceCheckout:SpaceId", ShopFixture.SpaceId.ToString());
        builder.UseSetting("Example:PostFinanceCheckout:ApplicationUserId", ShopFixture.ApplicationUserId.ToString());
        builder.UseSetting("Example:PostFinanceCheckout:AuthenticationKey", ShopFixture.AuthenticationKey);
        builder.UseSetting("Logging:LogLevel:Default", "Warning");
    }
}

/// <summary>
/// Starts the API stand-in on free loopback ports and the example host pointed at it, with the plugin's credentials
/// pre-seeded, then registers the webhooks as an admin does, so that the stand-in's notifications reach the host.
/// </summary>
public sealed class ShopFixture : IAsyncLifetime
{
    public const long SpaceId = 1001;
    public const long ApplicationUserId = 2001;
    public const string AuthenticationKey = "F82ouFTJ6EpzY1szuaJzMtbOtI5FbpxuzsuqO4rksU0=";

    public WebApplication Api { get; private set; }
    public ExampleHost Host { get; private set; }
    public Uri Address { get; private set; }
    public StubStore ApiState => Api.Services.GetRequiredService<StubStore>();
    public WebhookDispatcher Webhooks => Api.Services.GetRequiredService<WebhookDispatcher>();

    public async Task InitializeAsync()
    {
        Api = StubServer.Build([], configuration => configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["PostFinanceStub:ApiUrl"] = "http://127.0.0.1:0",
            ["PostFinanceStub:PagesUrl"] = "https://127.0.0.1:0",
            ["PostFinanceStub:WebhookRetryDelayMilliseconds"] = "100",
            ["Logging:LogLevel:Default"] = "Warning"
        }));
        await Api.StartAsync();

        //the store URL is seeded at start, so the port is chosen before
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        Address = new Uri($"http://127.0.0.1:{port}");
        Host = new ExampleHost(Address.ToString().TrimEnd('/'), StubServer.ApiAddress(Api));
        Host.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        Host.StartServer();

        using var admin = Admin();
        var registered = await admin.FollowAsync(await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/RegisterWebhook"));
        Assert.Contains("notification-success", registered.Html);
    }

    public async Task DisposeAsync()
    {
        if (Host != null)
            await Host.DisposeAsync();
        if (Api != null)
            await Api.DisposeAsync();
    }

    /// <summary>The seeded customer, who may use the admin pages (the stand-in's current customer without a cookie).</summary>
    public Browser Admin() => new(Address, null);

    /// <summary>A new shopper with a Swiss billing address and, unless asked otherwise, the seed's cart of two products.</summary>
    public async Task<Shopper> NewShopperAsync(bool billingAddress = true, bool cart = true) => await WithServicesAsync(async services =>
    {
        var addressService = services.GetRequiredService<IAddressService>();
        var country = await services.GetRequiredService<ICountryService>().GetCountryByTwoLetterIsoCodeAsync("CH");
        var email = $"shopper-{Guid.NewGuid():N}@example.com";
        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(), Username = email, Email = email, LanguageId = 1, Active = true, CreatedOnUtc = DateTime.UtcNow
        };
        if (billingAddress)
        {
            var address = new Address
            {
                FirstName = "Beat", LastName = "Keller", Email = email, CountryId = country.Id, City = "Zürich",
                Address1 = "Bahnhofstrasse 1", ZipPostalCode = "8001", PhoneNumber = "+41 44 000 00 00", CreatedOnUtc = DateTime.UtcNow
            };
            await addressService.InsertAddressAsync(address);
            var shipping = addressService.CloneAddress(address);
            await addressService.InsertAddressAsync(shipping);
            customer.BillingAddressId = address.Id;
            customer.ShippingAddressId = shipping.Id;
        }
        await services.GetRequiredService<ICustomerService>().InsertCustomerAsync(customer);

        if (cart)
        {
            await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute,
                new ShippingOption { Name = "Standard", Rate = 9.00m, ShippingRateComputationMethodSystemName = "Shipping.FixedByWeightByTotal" }, 1);
            var products = await services.GetRequiredService<IRepository<Product>>().GetAllAsync(query => query.OrderBy(p => p.Id));
            var cartService = services.GetRequiredService<IShoppingCartService>();
            foreach (var (sku, quantity) in new[] { ("BOOTS-01", 1), ("VOUCHER-50", 2) })
                Assert.Empty(await cartService.AddToCartAsync(customer, products.Single(p => p.Sku == sku), ShoppingCartType.ShoppingCart, 1, quantity: quantity));
        }

        return new Shopper(Address, customer);
    });

    /// <summary>
    /// Order before payment (the settings must say so): the shopper confirms the checkout and is sent through the
    /// plugin's redirect handler to the hosted payment page; pays there unless asked not to, and returns (Landed: where).
    /// </summary>
    public async Task<(int OrderId, Uri PaymentPage, Page Landed)> PlaceOrderAsync(Shopper shopper, bool pay = true)
    {
        var checkout = await shopper.GetAsync("/checkout");
        var confirmed = await shopper.SubmitAsync(checkout, HtmlForm.Find(checkout.Html, "confirm-order"));
        Assert.Equal("/Plugins/PostFinanceCheckout/Redirect", confirmed.Location?.AbsolutePath);
        var paymentPage = (await shopper.GetAsync(confirmed.Location.ToString())).Location;
        var landed = pay ? await shopper.FollowAsync(await shopper.PayAsync(paymentPage)) : null;
        return (int.Parse(System.Web.HttpUtility.ParseQueryString(confirmed.Location.Query)["orderId"]!), paymentPage, landed);
    }

    public static long TransactionId(Uri paymentPage) => long.Parse(System.Web.HttpUtility.ParseQueryString(paymentPage.Query)["id"]!);

    /// <summary>Runs setup or inspection code with the host's services, as during a request.</summary>
    public async Task<T> WithServicesAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Host.Services.CreateScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        context.Request.Scheme = Address.Scheme;
        context.Request.Host = new HostString(Address.Authority);
        accessor.HttpContext = context;
        try
        {
            return await action(scope.ServiceProvider);
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    public Task<T> ServiceAsync<TService, T>(Func<TService, Task<T>> action) =>
        WithServicesAsync(services => action(services.GetRequiredService<TService>()));

    public Task<PostFinanceCheckoutSettings> SettingsAsync() =>
        ServiceAsync<ISettingService, PostFinanceCheckoutSettings>(s => s.LoadSettingAsync<PostFinanceCheckoutSettings>());

    /// <summary>Changes the plugin settings for the test's setup; disposing restores them as they were.</summary>
    public async Task<IAsyncDisposable> ChangeSettingsAsync(Action<PostFinanceCheckoutSettings> change)
    {
        var before = JsonConvert.SerializeObject(await SettingsAsync());
        var settings = JsonConvert.DeserializeObject<PostFinanceCheckoutSettings>(before);
        change(settings);
        await SaveSettingsAsync(settings);
        return new Restore(() => SaveSettingsAsync(JsonConvert.DeserializeObject<PostFinanceCheckoutSettings>(before)));
    }

    Task SaveSettingsAsync(PostFinanceCheckoutSettings settings) => WithServicesAsync<bool>(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(settings);
        await settingService.ClearCacheAsync();
        return true;
    });

    /// <summary>The English text of a resource; the plugin must have installed it.</summary>
    public async Task<string> ResourceAsync(string key)
    {
        var text = await ServiceAsync<ILocalizationService, string>(s => s.GetResourceAsync(key));
        Assert.False(string.IsNullOrEmpty(text) || text.Equals(key, StringComparison.OrdinalIgnoreCase), $"resource {key} is not installed");
        return text;
    }

    public Task<Order> OrderAsync(int orderId) => ServiceAsync<IOrderService, Order>(s => s.GetOrderByIdAsync(orderId));

    /// <summary>The transaction as the API stand-in holds it.</summary>
    public JsonNode Transaction(long id) => ApiState.ReadTransaction(id);

    sealed class Restore(Func<Task> restore) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync() => await restore();
    }
}
