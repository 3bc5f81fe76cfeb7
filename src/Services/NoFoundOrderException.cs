/*
 * Exception signalling that an order could not be found; every constructor only forwards to
 * Exception.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public class NoFoundOrderException : Exception
{
    public NoFoundOrderException() : base() { }
    public NoFoundOrderException(string message) : base(message) { }

    public NoFoundOrderException(string message, Exception err)
        : base(message, err)
    {
    }
}
