namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Line item ids and the resource keys of their names for the cart transaction (PostFinancePaymentManager.CartLineSources.cs);
/// the ids and keys are those the order transaction (PostFinancePaymentManager.OrderLineSources.cs) uses for the same lines
/// </summary>
public static class PostFinanceHelper
{
    public const string productPrefix = "oi";
    public const string ROUNDING_ADJUSTMENT = "rounding_adjustment";
    public const string SUBTOTAL_DISCOUNT_PREFIX = "order_total_discount";
    public const string SHIPPING = "shipping";
    public const string HANDLING = "payment_method_fee";
    public const string ORDER_DISCOUNT = "order_discount";
    public const string giftCardsPrefix = "giftcard";
    public const string REWARD_POINTS = "rewardpoints";

    public const string ROUNDING_ADJUSTMENT_LF = "rounding.closed";
    public const string SUBTOTAL_DISCOUNT_LF = "order.summary.orderdiscount";
    public const string SHIPPING_LF = "order.summary.shipping";
    public const string PAYMENT_FEE_LF = "order.summary.paymentmethodadditionalfee";
    public const string ORDER_DISCOUNT_LF = "plugins.payments.postfinancecheckout.fields.orderDiscount";
    public const string GIFT_CARD_LF = "plugins.payments.postfinancecheckout.fields." + giftCardsPrefix;
    public const string REWARD_POINTS_LF = "plugins.payments.postfinancecheckout.fields." + REWARD_POINTS;
}
