// Stand-in for nopCommerce: Nop.Core.Http.NopHttpDefaults (HTTP client names).
namespace Nop.Core.Http;

public static partial class NopHttpDefaults
{
    /// <summary>Name of the default HTTP client.</summary>
    public static string DefaultHttpClient => "default";
}
