// Stand-in for nopCommerce: Nop.Services.Payments.PaymentPluginManager
// (plugins from the registered descriptors, one instance per system name and request).
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

public partial class PaymentPluginManager : IPaymentPluginManager
{
    private readonly IPluginService _pluginService;
    private readonly ISettingService _settingService;
    private readonly PaymentSettings _paymentSettings;
    private readonly Dictionary<string, IPaymentMethod> _plugins = new(StringComparer.InvariantCultureIgnoreCase);

    public PaymentPluginManager(IPluginService pluginService, ISettingService settingService, PaymentSettings paymentSettings)
    {
        _pluginService = pluginService;
        _settingService = settingService;
        _paymentSettings = paymentSettings;
    }

    public virtual async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
    {
        if (string.IsNullOrEmpty(systemName))
            return null;

        // The cache is keyed by system name alone, and customer and storeId are ignored.
        // nopCommerce passes both to the plugin service, which drops plugins limited to other
        // stores or customer roles.
        if (_plugins.TryGetValue(systemName, out var plugin))
            return plugin;

        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName);
        plugin = descriptor?.Instance<IPaymentMethod>();
        if (plugin != null)
            _plugins[systemName] = plugin;

        return plugin;
    }

    public virtual async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0)
    {
        var paymentSettings = storeId > 0 ? await _settingService.LoadSettingAsync<PaymentSettings>(storeId) : _paymentSettings;
        var plugins = new List<IPaymentMethod>();

        // filterByCountryId is ignored here. nopCommerce removes methods that are restricted for
        // that country.
        foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IPaymentMethod>())
        {
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(descriptor.SystemName, StringComparer.InvariantCultureIgnoreCase))
                continue;

            plugins.Add(await LoadPluginBySystemNameAsync(descriptor.SystemName, customer, storeId));
        }

        return plugins;
    }

    public virtual bool IsPluginActive(IPaymentMethod paymentMethod)
    {
        var systemName = paymentMethod?.PluginDescriptor?.SystemName;

        return systemName != null
            && _paymentSettings.ActivePaymentMethodSystemNames.Contains(systemName, StringComparer.InvariantCultureIgnoreCase);
    }
}
