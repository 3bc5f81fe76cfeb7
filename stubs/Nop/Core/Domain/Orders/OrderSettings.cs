// Stand-in for nopCommerce: Nop.Core.Domain.Orders.OrderSettings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Orders;

public partial class OrderSettings : ISettings
{
    public decimal MinOrderSubtotalAmount { get; set; }
    public bool MinOrderSubtotalAmountIncludingTax { get; set; }
    public decimal MinOrderTotalAmount { get; set; }
    public bool TermsOfServiceOnOrderConfirmPage { get; set; }
}
