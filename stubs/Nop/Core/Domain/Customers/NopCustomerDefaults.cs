// Stand-in for nopCommerce: Nop.Core.Domain.Customers.NopCustomerDefaults (customer attribute names).
namespace Nop.Core.Domain.Customers;

public static partial class NopCustomerDefaults
{
    public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";

    public static string SelectedShippingOptionAttribute => "SelectedShippingOption";

    public static string SelectedPickupPointAttribute => "SelectedPickupPoint";

    public static string CheckoutAttributes => "CheckoutAttributes";

    public static string DiscountCouponCodeAttribute => "DiscountCouponCode";

    public static string GiftCardCouponCodesAttribute => "GiftCardCouponCodes";

    public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";

    public static string ProcessPaymentRequestAttribute => "OrderPaymentInfo";
}
