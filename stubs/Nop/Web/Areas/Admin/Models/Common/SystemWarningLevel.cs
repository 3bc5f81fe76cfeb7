// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Models.Common.SystemWarningLevel.
namespace Nop.Web.Areas.Admin.Models.Common;

public enum SystemWarningLevel
{
    Pass,
    CopyrightRemovalKey,
    Fail
}
