// Stand-in for nopCommerce: Nop.Web.Controllers.TopicController (topic popup; the stand-in keeps no topic texts).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers;

public partial class TopicController : BaseController
{
    public virtual IActionResult TopicDetailsPopup(string systemName)
    {
        if (string.IsNullOrEmpty(systemName))
            return RedirectToRoute("Homepage");

        return View("~/Views/Topic/TopicDetailsPopup.cshtml", systemName);
    }
}
