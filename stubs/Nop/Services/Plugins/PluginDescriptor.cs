// Stand-in for nopCommerce: Nop.Services.Plugins.PluginDescriptor
// (what nopCommerce reads from plugin.json; the host registers one per plugin as a singleton).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins;

public partial class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public string Version { get; set; }

    /// <summary>The plugin class (implements IPlugin).</summary>
    public Type PluginType { get; set; }

    public bool Installed { get; set; }

    /// <summary>Creates the plugin with its services from the current scope and attaches this descriptor.</summary>
    public virtual TPlugin Instance<TPlugin>() where TPlugin : class, IPlugin
    {
        var serviceProvider = (IServiceProvider)EngineContext.Current.Resolve(typeof(IServiceProvider));
        var plugin = (TPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
        plugin.PluginDescriptor = this;

        return plugin;
    }
}
