// Stand-in for nopCommerce: Nop.Web.Framework.Models.BaseNopModel (base record of view models).
namespace Nop.Web.Framework.Models;

public partial record BaseNopModel
{
}
