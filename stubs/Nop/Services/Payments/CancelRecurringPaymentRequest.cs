// Stand-in for nopCommerce: Nop.Services.Payments.CancelRecurringPaymentRequest / CancelRecurringPaymentResult.
namespace Nop.Services.Payments;

public partial class CancelRecurringPaymentRequest
{
}

public partial class CancelRecurringPaymentResult
{
}
