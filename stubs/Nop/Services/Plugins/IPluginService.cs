// Stand-in for nopCommerce: Nop.Services.Plugins.IPluginService (descriptors and install/uninstall, applied at once).
namespace Nop.Services.Plugins;

public partial interface IPluginService
{
    /// <summary>Descriptors of the plugins whose class implements TPlugin.</summary>
    Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(bool installedOnly = true) where TPlugin : class, IPlugin;

    /// <summary>Descriptor with the system name whose class implements TPlugin (null when none).</summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, bool installedOnly = true) where TPlugin : class, IPlugin;

    /// <summary>Runs the plugin's InstallAsync and marks it installed.</summary>
    Task InstallPluginAsync(string systemName);

    /// <summary>Runs the plugin's UninstallAsync and marks it not installed.</summary>
    Task UninstallPluginAsync(string systemName);
}
