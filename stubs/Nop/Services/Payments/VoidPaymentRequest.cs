// Stand-in for nopCommerce: Nop.Services.Payments.VoidPaymentRequest / VoidPaymentResult.
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Payments;

public partial class VoidPaymentRequest
{
    public Order Order { get; set; }
}

public partial class VoidPaymentResult
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    public void AddError(string error)
    {
        Errors.Add(error);
    }

    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
}
