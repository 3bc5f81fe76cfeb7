// Stand-in for nopCommerce: Nop.Services.Payments.RecurringPaymentType.
namespace Nop.Services.Payments;

public enum RecurringPaymentType
{
    NotSupported = 0
}
