// Stand-in for nopCommerce: Nop.Services.Payments.CancelRecurringPaymentRequest / CancelRecurringPaymentResult.
using Nop.Core.Domain.Orders;

namespace Nop.Services.Payments;

public partial class CancelRecurringPaymentRequest
{
    public Order Order { get; set; }
}

public partial class CancelRecurringPaymentResult
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    public void AddError(string error)
    {
        Errors.Add(error);
    }
}
