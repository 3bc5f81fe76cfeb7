// Stand-in for nopCommerce: Nop.Services.Payments.PaymentMethodType.
namespace Nop.Services.Payments;

public enum PaymentMethodType
{
    Unknown = 0,
    Standard = 10,
    Redirection = 15,
    Button = 20
}
