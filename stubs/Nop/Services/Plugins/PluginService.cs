// Stand-in for nopCommerce: Nop.Services.Plugins.PluginService (over the descriptors registered as singletons).
namespace Nop.Services.Plugins;

public partial class PluginService : IPluginService
{
    private readonly IEnumerable<PluginDescriptor> _pluginDescriptors;

    public PluginService(IEnumerable<PluginDescriptor> pluginDescriptors)
    {
        _pluginDescriptors = pluginDescriptors;
    }

    public virtual Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(bool installedOnly = true) where TPlugin : class, IPlugin
    {
        IList<PluginDescriptor> descriptors = _pluginDescriptors
            .Where(descriptor => descriptor.PluginType != null && typeof(TPlugin).IsAssignableFrom(descriptor.PluginType))
            .Where(descriptor => !installedOnly || descriptor.Installed)
            .ToList();

        return Task.FromResult(descriptors);
    }

    public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, bool installedOnly = true) where TPlugin : class, IPlugin
    {
        return (await GetPluginDescriptorsAsync<TPlugin>(installedOnly))
            .FirstOrDefault(descriptor => descriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
    }

    public virtual async Task InstallPluginAsync(string systemName)
    {
        var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, false)
            ?? throw new ArgumentException($"Plugin '{systemName}' is not registered.", nameof(systemName));
        if (descriptor.Installed)
            return;

        // InstallAsync runs at once and Installed is set in memory. nopCommerce only records the
        // plugin and installs it when the application next starts.
        await descriptor.Instance<IPlugin>().InstallAsync();
        descriptor.Installed = true;
    }

    public virtual async Task UninstallPluginAsync(string systemName)
    {
        var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName)
            ?? throw new ArgumentException($"Plugin '{systemName}' is not installed.", nameof(systemName));

        await descriptor.Instance<IPlugin>().UninstallAsync();
        descriptor.Installed = false;
    }
}
