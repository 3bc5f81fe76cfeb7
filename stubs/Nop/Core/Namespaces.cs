// Stand-in for nopCommerce: namespaces the plugin imports although it uses none of their types
// (Nop.Core.Domain.Attributes, .Messages, .Tax, .Vendors). Each holds one internal marker so that the namespace exists.
namespace Nop.Core.Domain.Attributes
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Core.Domain.Messages
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Core.Domain.Tax
{
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Core.Domain.Vendors
{
    internal static class NamespaceMarker
    {
    }
}
