/*
 * Chooses whether the order is created before or after payment.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain
{
    public enum CreateOrderMode
    {
        BeforePayment = 0,
        AfterPayment = 2
    }
}
