// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Controllers.CommonController (system warnings: the host's own check of the
// store URL, then SystemWarningCreatedEvent so that plugins add theirs).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Models.Host;

namespace Nop.Web.Areas.Admin.Controllers;

public partial class CommonController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;

    public CommonController(IEventPublisher eventPublisher, IStoreContext storeContext, IWebHelper webHelper)
    {
        _eventPublisher = eventPublisher;
        _storeContext = storeContext;
        _webHelper = webHelper;
    }

    /// <summary>
    /// Only the store URL check runs before the event here; nopCommerce's warnings page also checks
    /// currencies, plugins, file permissions and more.
    /// </summary>
    public virtual async Task<IActionResult> Warnings()
    {
        var model = new SystemWarningsModel();

        //store URL
        var currentStoreUrl = (await _storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;
        var location = _webHelper.GetStoreLocation();
        model.Warnings.Add(!string.IsNullOrEmpty(currentStoreUrl)
            && (currentStoreUrl.Equals(location, StringComparison.InvariantCultureIgnoreCase)
                || currentStoreUrl.Equals(_webHelper.GetStoreLocation(true), StringComparison.InvariantCultureIgnoreCase))
            ? new SystemWarningModel { Level = SystemWarningLevel.Pass, Text = "The store URL matches the address of this request." }
            : new SystemWarningModel { Level = SystemWarningLevel.Fail, Text = $"The store URL ({currentStoreUrl}) differs from the address of this request ({location})." });

        var warningEvent = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warningEvent);
        foreach (var warning in warningEvent.SystemWarnings)
            model.Warnings.Add(warning);

        return View("~/Views/Admin/Common/Warnings.cshtml", model);
    }
}
