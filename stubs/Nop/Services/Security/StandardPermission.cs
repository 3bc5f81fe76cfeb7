// Stand-in for nopCommerce: Nop.Services.Security.StandardPermission (permission system names).
namespace Nop.Services.Security;

public static partial class StandardPermission
{
    public static partial class Security
    {
        public const string ACCESS_ADMIN_PANEL = "Security.AccessAdminPanel";
    }

    public static partial class Configuration
    {
        public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
    }
}
