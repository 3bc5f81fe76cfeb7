// Stand-in for nopCommerce: Nop.Core.NopException.
namespace Nop.Core;

[Serializable]
public partial class NopException : Exception
{
    public NopException(string message)
        : base(message)
    {
    }
}
