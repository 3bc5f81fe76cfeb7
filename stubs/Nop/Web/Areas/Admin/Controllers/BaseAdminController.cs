// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Controllers.BaseAdminController
// (admin controllers: Admin area, admin access required, antiforgery token checked on unsafe methods).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Areas.Admin.Controllers;

[Area(AreaNames.ADMIN)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public abstract partial class BaseAdminController : BaseController
{
}
