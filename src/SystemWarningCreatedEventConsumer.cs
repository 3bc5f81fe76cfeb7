/*
 * When system warnings are gathered, asks the injected plugin for a licence message and, if
 * non-empty, appends it as a warning prefixed with the plugin's system name.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{    
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;
        eventMessage.SystemWarnings.Add(new SystemWarningModel()
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + ": " + message,
            DontEncode  = true
        });
    }
}
