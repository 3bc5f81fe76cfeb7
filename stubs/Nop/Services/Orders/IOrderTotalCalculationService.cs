// Stand-in for nopCommerce: Nop.Services.Orders.IOrderTotalCalculationService (cart totals).
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

public partial interface IOrderTotalCalculationService
{
    Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
        decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax,
        decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax,
        SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart);

    /// <summary>Shipping of the cart: 0 when nothing ships, else the rate of the customer's selected shipping option (null when none is selected).</summary>
    Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
        GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);

    /// <summary>The fee itself, or that percentage of the cart total without payment fee.</summary>
    Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);

    /// <summary>Subtotal + shipping + the selected payment method's fee (null when shipping is needed but not selected).</summary>
    Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
}
