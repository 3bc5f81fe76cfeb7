/*
 * Outcome of an attempt to create an order for a payment.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain
{
    public enum PostFinanceCreateOrderStatus
    {
        Created = 0,
        Existing = 1,
        Deferred = 2,
        NotPaid = 3,
        Failed = 4,
        Reversed = 5
    }
}
