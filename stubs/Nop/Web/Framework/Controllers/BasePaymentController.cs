// Stand-in for nopCommerce: Nop.Web.Framework.Controllers.BasePaymentController (base of payment plugin controllers).
namespace Nop.Web.Framework.Controllers;

public abstract partial class BasePaymentController : BasePluginController
{
}
