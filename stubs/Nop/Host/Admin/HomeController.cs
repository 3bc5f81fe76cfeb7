// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Controllers.HomeController (admin start page, here links to the admin pages).
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Areas.Admin.Controllers;

public partial class HomeController : BaseAdminController
{
    public virtual IActionResult Index()
    {
        return View("~/Views/Admin/Home/Index.cshtml");
    }
}
