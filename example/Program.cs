// The example host: what nopCommerce does for the plugin, and no more. It registers the stand-in services, runs the
// plugin's startup class and route provider, installs the plugin and seeds one store, language, currency, customer with
// a billing address, two products and a cart. The plugin's API calls go to the API stand-in (PostFinanceStandIn:ApiAddress).
using Example;
using MelveVo.Plugin.Payments.PostFinanceCheckout;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Infrastructure;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;
using Nop.Web.Factories;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

var builder = WebApplication.CreateBuilder(args);

//as nopCommerce: services registered as scoped are also resolved through the root provider (at start, outside requests)
builder.Host.UseDefaultServiceProvider(options =>
{
    options.ValidateScopes = false;
    options.ValidateOnBuild = false;
});

builder.Services.AddNopStandIn(builder.Configuration);
builder.Services.AddNopHostPages();
builder.Services.AddControllersWithViews(options =>
    {
        //nopCommerce's code has no nullable annotations: a string property is not required unless it says so
        options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
    })
    .ConfigureApplicationPartManager(manager =>
    {
        //the plugin and the host pages: controllers, view components and compiled views
        foreach (var assembly in new[] { typeof(PluginNopStartup).Assembly, typeof(HostRouteProvider).Assembly })
        {
            if (manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                continue;

            foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                manager.ApplicationParts.Add(part);
        }
    });

//the plugin as nopCommerce knows it from its plugin.json
builder.Services.AddSingleton(new PluginDescriptor
{
    SystemName = PluginLog.SystemName,
    FriendlyName = "PostFinance Checkout",
    Version = PluginLog.ReleaseVersion,
    PluginType = typeof(PostFinanceCheckoutProcessor)
});

INopStartup pluginStartup = new PluginNopStartup();
pluginStartup.ConfigureServices(builder.Services, builder.Configuration);

//the plugin's API client talks to the API stand-in
builder.Services.AddTransient<StandInAddressHandler>();
builder.Services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler<StandInAddressHandler>();

var app = builder.Build();

app.UseNopStandIn();
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
pluginStartup.Configure(app);

app.MapNopHostRoutes();
((IRouteProvider)new RouteProvider()).RegisterRoutes(app);

await ExampleSeed.SeedAsync(app);

app.Run();

public partial class Program
{
}
