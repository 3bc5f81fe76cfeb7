// Stand-in for nopCommerce: Nop.Web.Framework.AreaNames (area names).
namespace Nop.Web.Framework;

public static partial class AreaNames
{
    public const string ADMIN = "Admin";
}
