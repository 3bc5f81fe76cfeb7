/*
 * Chooses between a hosted payment page and an in-page lightbox.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain
{
    public enum IntegrationMode
    {
        PaymentPage = 0,
        Lightbox = 1
    }
}
