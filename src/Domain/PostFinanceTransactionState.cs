/*
 * Transaction states handled by the plugin, with Unknown for anything unmatched.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain
{
    public enum PostFinanceTransactionState
    {
        Open = 0,
        Authorized = 1,
        Completed = 2,
        Fulfill = 3,
        Decline = 4,
        Failed = 5,
        Voided = 6,
        Unknown = 7
    }
}
