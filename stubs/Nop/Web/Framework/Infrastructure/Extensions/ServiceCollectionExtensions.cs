// Stand-in for nopCommerce: the host's service registration (Nop.Web.Framework.Infrastructure.Extensions), in one call.
// Data and stores that must outlive a request are singletons (repositories, settings, localized values,
// permission grants, plugin descriptors); services working for the current request, store and customer are scoped.
// Settings classes (every ISettings class in the loaded assemblies and those they reference) are scoped and loaded,
// as nopCommerce does, from ISettingService for the current store when resolved.
using System.Reflection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static partial class ServiceCollectionExtensions
{
    /// <summary>Registers the nopCommerce stand-in services.</summary>
    public static void AddNopStandIn(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);

        //as nopCommerce: a challenge (e.g. another customer's order) leads to the login page
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options => options.LoginPath = "/login");

        //in-memory data
        services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
        services.AddMemoryCache();
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider());
        services.AddSingleton<ISettingService, SettingService>();
        services.AddSingleton<IStoreMappingService, StoreMappingService>();
        services.AddSingleton<LocalizedValueStore>();
        services.AddSingleton<PermissionGrants>();
        services.AddSingleton<IPluginService, PluginService>();

        //request, store and customer
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<IThemeContext, ThemeContext>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<IPermissionService, PermissionService>();

        //services
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();

        //settings of the current store
        foreach (var settingsType in FindSettingsTypes())
        {
            services.AddScoped(settingsType, serviceProvider =>
            {
                var store = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();

                return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, store?.Id ?? 0)
                    .GetAwaiter().GetResult();
            });
        }
    }

    /// <summary>ISettings classes in the loaded assemblies that use this stand-in and in the assemblies they reference.</summary>
    private static IEnumerable<Type> FindSettingsTypes()
    {
        var nopAssembly = typeof(ISettings).Assembly;
        var seen = new HashSet<string>();
        var pending = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
        var types = new List<Type>();

        while (pending.TryDequeue(out var assembly))
        {
            //only assemblies of the application itself may use the stand-in or lead to one that does
            if (assembly.IsDynamic || !seen.Add(assembly.FullName) || IsFrameworkAssembly(assembly.GetName()))
                continue;

            var references = assembly.GetReferencedAssemblies();
            foreach (var reference in references.Where(reference => !IsFrameworkAssembly(reference)))
                TryLoad(reference, pending);

            if (assembly != nopAssembly && references.All(reference => reference.Name != nopAssembly.GetName().Name))
                continue;

            Type[] assemblyTypes;
            try
            {
                assemblyTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                assemblyTypes = exception.Types.Where(type => type != null).ToArray();
            }

            types.AddRange(assemblyTypes.Where(type => typeof(ISettings).IsAssignableFrom(type)
                && type.IsClass && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null));
        }

        return types.Distinct();
    }

    private static bool IsFrameworkAssembly(AssemblyName name)
    {
        return name.Name == null || name.Name == "netstandard" || name.Name == "mscorlib"
            || name.Name.StartsWith("System", StringComparison.Ordinal) || name.Name.StartsWith("Microsoft", StringComparison.Ordinal)
            || name.Name.StartsWith("Newtonsoft", StringComparison.Ordinal) || name.Name.StartsWith("xunit", StringComparison.Ordinal);
    }

    private static void TryLoad(AssemblyName name, Queue<Assembly> pending)
    {
        try
        {
            pending.Enqueue(Assembly.Load(name));
        }
        catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            //an assembly that is not deployed cannot hold settings in use
        }
    }
}
