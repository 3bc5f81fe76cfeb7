// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Controllers.PluginController (plugin list, install and uninstall,
// applied at once instead of after a restart).
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace Nop.Web.Areas.Admin.Controllers;

public partial class PluginController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly IPluginService _pluginService;

    public PluginController(INotificationService notificationService, IPluginService pluginService)
    {
        _notificationService = notificationService;
        _pluginService = pluginService;
    }

    public virtual IActionResult Index()
    {
        return RedirectToAction(nameof(List));
    }

    public virtual async Task<IActionResult> List()
    {
        var model = new List<(PluginDescriptor Descriptor, string ConfigurationUrl)>();
        foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IPlugin>(false))
            model.Add((descriptor, descriptor.Installed ? descriptor.Instance<IPlugin>().GetConfigurationPageUrl() : null));

        return View("~/Views/Admin/Plugin/List.cshtml", model);
    }

    /// <summary>
    /// No plugin-management permission check comes before install or uninstall here, unlike
    /// nopCommerce.
    /// </summary>
    [HttpPost]
    public virtual Task<IActionResult> Install(string systemName)
    {
        return RunAsync(() => _pluginService.InstallPluginAsync(systemName), $"The plugin {systemName} has been installed.");
    }

    [HttpPost]
    public virtual Task<IActionResult> Uninstall(string systemName)
    {
        return RunAsync(() => _pluginService.UninstallPluginAsync(systemName), $"The plugin {systemName} has been uninstalled.");
    }

    /// <summary>Runs the step, notifies its success or error and goes back to the list.</summary>
    protected virtual async Task<IActionResult> RunAsync(Func<Task> step, string success)
    {
        try
        {
            await step();
            _notificationService.SuccessNotification(success);
        }
        catch (Exception exception)
        {
            _notificationService.ErrorNotification(exception.Message);
        }

        return RedirectToAction(nameof(List));
    }
}
