// Stand-in for nopCommerce: Nop.Services.Payments.PostProcessPaymentRequest (the order, after it was placed).
using Nop.Core.Domain.Orders;

namespace Nop.Services.Payments;

public partial class PostProcessPaymentRequest
{
    public Order Order { get; set; }
}
