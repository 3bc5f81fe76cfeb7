// Stand-in for nopCommerce: namespaces the plugin imports although it uses none of their types
// (Nop.Services.Attributes, .Authentication, .Html, .Shipping). Each holds one internal marker so that the namespace exists.
namespace Nop.Services.Attributes
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Services.Authentication
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Services.Html
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Services.Shipping
{
    internal static class NamespaceMarker
    {
    }
}
