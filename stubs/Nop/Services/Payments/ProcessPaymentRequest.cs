// Stand-in for nopCommerce: Nop.Services.Payments.ProcessPaymentRequest (what is paid when an order is placed).
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace Nop.Services.Payments;

public partial class ProcessPaymentRequest
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public Guid OrderGuid { get; set; }

    public decimal OrderTotal { get; set; }

    public string PaymentMethodSystemName { get; set; }

    /// <summary>The first order of a recurring payment (null for a plain order).</summary>
    public Order InitialOrder { get; set; }

    public CustomValues CustomValues { get; set; } = new();
}
