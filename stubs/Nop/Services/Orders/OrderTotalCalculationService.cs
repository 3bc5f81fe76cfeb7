// Stand-in for nopCommerce: Nop.Services.Orders.OrderTotalCalculationService.
// Amounts are in the primary store currency. No tax (rate 0), discounts, gift cards or reward points apply here:
// subtotal = Σ unit price × quantity; shipping = rate of the customer's selected shipping option (pickup fee for a pickup point);
// payment fee = IPaymentService.GetAdditionalHandlingFeeAsync for the customer's selected payment method.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Payments;

namespace Nop.Services.Orders;

public partial class OrderTotalCalculationService : IOrderTotalCalculationService
{
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IPaymentService _paymentService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ShoppingCartSettings _shoppingCartSettings;

    public OrderTotalCalculationService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IPaymentService paymentService,
        IPriceCalculationService priceCalculationService,
        IShoppingCartService shoppingCartService,
        ShoppingCartSettings shoppingCartSettings)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _paymentService = paymentService;
        _priceCalculationService = priceCalculationService;
        _shoppingCartService = shoppingCartService;
        _shoppingCartSettings = shoppingCartSettings;
    }

    protected virtual async Task<(Customer customer, int storeId)> GetCartOwnerAsync(IList<ShoppingCartItem> cart)
    {
        var item = cart.FirstOrDefault();

        return item == null ? (null, 0) : (await _customerService.GetCustomerByIdAsync(item.CustomerId), item.StoreId);
    }

    protected virtual async Task<decimal> RoundAsync(decimal value)
    {
        return _shoppingCartSettings.RoundPricesDuringCalculation ? await _priceCalculationService.RoundPriceAsync(value) : value;
    }

    public virtual async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, List<Discount> appliedDiscounts,
        decimal subTotalWithoutDiscountInclTax, decimal subTotalWithoutDiscountExclTax,
        decimal subTotalWithDiscountInclTax, decimal subTotalWithDiscountExclTax,
        SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalsAsync(IList<ShoppingCartItem> cart)
    {
        var subTotal = decimal.Zero;
        foreach (var item in cart)
            subTotal += await RoundAsync((await _shoppingCartService.GetSubTotalAsync(item, true)).subTotal);

        return (decimal.Zero, decimal.Zero, new List<Discount>(), subTotal, subTotal, subTotal, subTotal,
            new SortedDictionary<decimal, decimal>());
    }

    public virtual async Task<(decimal? shippingTotalInclTax, decimal? shippingTotalExclTax, decimal taxRate, List<Discount> appliedDiscounts)>
        GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
    {
        if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            return (decimal.Zero, decimal.Zero, decimal.Zero, new List<Discount>());

        var (customer, storeId) = await GetCartOwnerAsync(cart);
        var shippingOption = customer == null ? null
            : await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
        if (shippingOption == null)
            return (null, null, decimal.Zero, new List<Discount>());

        var pickupPoint = shippingOption.IsPickupInStore
            ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId)
            : null;
        // No free-shipping rules and no per-product additional shipping charges are applied here,
        // unlike nopCommerce.
        var shipping = await RoundAsync(pickupPoint?.PickupFee ?? shippingOption.Rate);

        return (shipping, shipping, decimal.Zero, new List<Discount>());
    }

    public virtual async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
    {
        if (!usePercentage || fee <= decimal.Zero)
            return fee;

        var orderTotalWithoutPaymentFee = (await GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false)).shoppingCartTotal ?? decimal.Zero;

        return await RoundAsync(orderTotalWithoutPaymentFee * fee / 100m);
    }

    public virtual async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
    {
        var subTotal = (await GetShoppingCartSubTotalsAsync(cart)).subTotalWithDiscountExclTax;
        var shipping = (await GetShoppingCartShippingTotalsAsync(cart)).shippingTotalExclTax;

        var paymentFee = decimal.Zero;
        var (customer, storeId) = await GetCartOwnerAsync(cart);
        if (usePaymentMethodAdditionalFee && customer != null)
        {
            var paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
            paymentFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
        }

        decimal? total = shipping.HasValue
            ? await _priceCalculationService.RoundPriceAsync(subTotal + shipping.Value + paymentFee)
            : null;

        return (total, decimal.Zero, new List<Discount>(), new List<AppliedGiftCard>(), 0, decimal.Zero);
    }
}
