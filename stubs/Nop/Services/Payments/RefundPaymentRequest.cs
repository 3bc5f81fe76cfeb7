// Stand-in for nopCommerce: Nop.Services.Payments.RefundPaymentRequest / RefundPaymentResult.
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Payments;

public partial class RefundPaymentRequest
{
    public Order Order { get; set; }

    public decimal AmountToRefund { get; set; }

    public bool IsPartialRefund { get; set; }
}

public partial class RefundPaymentResult
{
    public IList<string> Errors { get; set; } = new List<string>();

    public bool Success => !Errors.Any();

    public void AddError(string error)
    {
        Errors.Add(error);
    }

    public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
}
