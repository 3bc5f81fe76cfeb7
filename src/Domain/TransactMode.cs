/*
 * Chooses authorization only, or authorization together with capture.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain
{
    public enum TransactMode
    {
        Authorize = 0,
        AuthorizeAndCapture = 2
    }
}
