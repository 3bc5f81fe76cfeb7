// Stand-in for nopCommerce: Nop.Web.Framework.Controllers.BasePluginController (base of plugin controllers).
namespace Nop.Web.Framework.Controllers;

public abstract partial class BasePluginController : BaseController
{
}
