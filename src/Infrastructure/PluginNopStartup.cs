using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Infrastructure;

/// <summary>
/// Registers the plugin's services with the host (nopCommerce runs every INopStartup at start)
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //the API client's named client (the host may add its own handlers to it)
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);

        //settings of the current store, as nopCommerce resolves every ISettings (unless the host registered them so already)
        services.TryAddScoped(serviceProvider =>
        {
            var storeId = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result?.Id ?? 0;
            return serviceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<PostFinanceCheckoutSettings>(storeId).Result;
        });

        services.AddScoped<IPostFinanceApiClient, PostFinanceApiClient>();
        services.AddScoped<IPostFinancePaymentManager, PostFinancePaymentManager>();
        services.AddScoped<PostFinanceCheckoutProcessor>();

        //the maker's licence component and debug-file logger
        services.AddScoped<TestDataPlugin>();
        services.AddSingleton(_ => new ZENDATRALogger());

        services.AddScoped<IConsumer<SystemWarningCreatedEvent>, SystemWarningCreatedEventConsumer>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    //after the host's own startups
    public int Order => 3000;
}
