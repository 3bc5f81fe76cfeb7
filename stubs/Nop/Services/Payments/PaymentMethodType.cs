// Stand-in for nopCommerce: Nop.Services.Payments.PaymentMethodType.
namespace Nop.Services.Payments;

public enum PaymentMethodType
{
    Standard = 10,
    Redirection = 15
}
