// Stand-in for nopCommerce: namespaces the plugin imports although it uses none of their types
// (Nop.Web.Framework.Menu, .Security, .Models.Extensions). Each holds one internal marker so that the namespace exists.
namespace Nop.Web.Framework.Menu
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Web.Framework.Security
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
