// Stand-in for nopCommerce: Nop.Services.Plugins.IPlugin (a plugin).
namespace Nop.Services.Plugins;

public partial interface IPlugin
{
    string GetConfigurationPageUrl();

    PluginDescriptor PluginDescriptor { get; set; }

    Task InstallAsync();

    Task UninstallAsync();
}
