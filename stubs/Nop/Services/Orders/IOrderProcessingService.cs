// Stand-in for nopCommerce: Nop.Services.Orders.IOrderProcessingService (placing orders and changing their payment state).
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;

namespace Nop.Services.Orders;

public partial interface IOrderProcessingService
{
    /// <summary>Builds the order from the customer's cart, has the payment method process it, saves it and empties the cart.</summary>
    Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);

    /// <summary>Whether the cart total (without payment fee) is not zero, so a payment is needed.</summary>
    Task<bool> IsPaymentWorkflowRequiredAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null);

    Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);

    Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

    bool CanMarkOrderAsAuthorized(Order order);

    Task MarkAsAuthorizedAsync(Order order);

    bool CanMarkOrderAsPaid(Order order);

    Task MarkOrderAsPaidAsync(Order order);

    Task<bool> CanCaptureAsync(Order order);

    /// <summary>Captures through the payment method; returns the errors (none on success).</summary>
    Task<IList<string>> CaptureAsync(Order order);

    Task<bool> CanRefundAsync(Order order);

    Task<IList<string>> RefundAsync(Order order);

    bool CanRefundOffline(Order order);

    Task RefundOfflineAsync(Order order);

    Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);

    Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);

    bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);

    Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);

    Task<bool> CanVoidAsync(Order order);

    Task<IList<string>> VoidAsync(Order order);

    bool CanVoidOffline(Order order);

    Task VoidOfflineAsync(Order order);
}
