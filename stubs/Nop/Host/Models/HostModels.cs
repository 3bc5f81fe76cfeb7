// Stand-in for nopCommerce: the models of the minimal host pages (cart, checkout, orders, admin pages).
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Models.Host;

public partial class CartLineModel
{
    public string ProductName { get; set; }
    public string UnitPrice { get; set; }
    public int Quantity { get; set; }
    public string SubTotal { get; set; }
}

public partial class CartModel
{
    public IList<CartLineModel> Lines { get; set; } = new List<CartLineModel>();
    public string SubTotal { get; set; }
    public string Shipping { get; set; }
    public string PaymentMethodAdditionalFee { get; set; }
    public string OrderTotal { get; set; }
    public IList<string> Warnings { get; set; } = new List<string>();
}

public partial class CheckoutModel
{
    public CartModel Cart { get; set; }
    public Address BillingAddress { get; set; }
    public string BillingCountry { get; set; }
    public string PaymentMethodSystemName { get; set; }
    public string PaymentMethodDescription { get; set; }
    /// <summary>The payment method's public view component (IPaymentMethod.GetPublicViewComponent).</summary>
    public Type PaymentViewComponent { get; set; }
    public IList<string> Errors { get; set; } = new List<string>();
}

public partial class OrderModel
{
    public Order Order { get; set; }
    public string OrderTotal { get; set; }
    public string RefundedAmount { get; set; }
    public IList<CartLineModel> Items { get; set; } = new List<CartLineModel>();
    public IList<OrderNote> Notes { get; set; } = new List<OrderNote>();
    public Address BillingAddress { get; set; }
    public bool CanCapture { get; set; }
    public bool CanRefund { get; set; }
    public bool CanPartiallyRefund { get; set; }
    public bool CanVoid { get; set; }
    public IList<string> Errors { get; set; } = new List<string>();
}

public partial class SystemWarningsModel
{
    public IList<SystemWarningModel> Warnings { get; set; } = new List<SystemWarningModel>();
}
