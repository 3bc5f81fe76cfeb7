// Stand-in for nopCommerce: Nop.Web.Framework.Controllers.BaseController (base of all controllers).
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Controllers;

public abstract partial class BaseController : Controller
{
}
