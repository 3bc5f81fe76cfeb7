/*
 * Turns a shopping cart into an ordered list of line sources for a PostFinance transaction.
 * Product lines come first, then an optional rounding fee, the subtotal discount, shipping, the
 * payment method fee, the order discount, one line per gift card and reward points. Each figure
 * comes from nopCommerce's price, tax and order-total services. Discount-type lines carry negative
 * amounts, so the sum of all lines approaches the cart total. Each line's id comes from
 * PostFinanceHelper.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework.Menu;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        #region LineItems
        /// <summary>
        /// Tax inclusion and exclusion are both computed per line so the builder can use either;
        /// the customer is passed to the tax service, so its tax settings shape the amounts.
        /// </summary>
        public async Task<List<PostFinanceLineSource>> BuildCartLineSourcesAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId, int languageId)
        {
            var sources = new List<PostFinanceLineSource>();
            decimal itemsInclSum = 0m, itemsExclSum = 0m;

            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);

                // A cart item whose product no longer exists gets no line and adds nothing to the
                // running sums.
                if (product is null)
                    continue;

                // The item subtotal covers the whole quantity with discounts applied, so the
                // amounts below are line totals: three units at 10.00 give AmountInclTax 30.00
                // with Quantity 3.
                var (itemSubTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
                var priceIncl = (await _taxService.GetProductPriceAsync(product, itemSubTotal, true, customer)).price;
                var priceExcl = (await _taxService.GetProductPriceAsync(product, itemSubTotal, false, customer)).price;
                // A blank localized name falls back to the product id, so every line has a name.
                var localizedName = await _localizationService.GetLocalizedAsync(product, p => p.Name, languageId, true, true);

                sources.Add(new PostFinanceLineSource
                {
                    UniqueId = $"{PostFinanceHelper.productPrefix}{FormatInt64(item.Id)}",
                    Name = !string.IsNullOrWhiteSpace(localizedName) ? localizedName : $"Product id: {item.ProductId}",
                    Quantity = item.Quantity,
                    AmountInclTax = priceIncl,
                    AmountExclTax = priceExcl,
                    Type = PostFinanceLineItem.TypeProduct,
                    Sku = product.Sku,
                    ShippingRequired = product.IsShipEnabled
                });

                // The running sums are compared with nopCommerce's subtotal below to detect
                // rounding gaps.
                itemsInclSum += priceIncl;
                itemsExclSum += priceExcl;
            }

            var (subTotalDiscountInclTax, subTotalDiscountExclTax, _, subTotalWithoutDiscountInclTax, subTotalWithoutDiscountExclTax, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);

            // The subtotal before discounts minus the sum of product lines: a subtotal of 30.01
            // against lines summing to 30.00 gives 0.01, which exceeds 0.005 and becomes a fee
            // line.
            var roundingDifference = subTotalWithoutDiscountInclTax - itemsInclSum;

            // Only a positive gap above half a cent is added; a negative gap adds no line.
            if (roundingDifference > 0.005m)
            {
                var roundingDescription = await _localizationService.GetResourceAsync(
                PostFinanceHelper.ROUNDING_ADJUSTMENT_LF);

                sources.Add(new PostFinanceLineSource
                {
                    UniqueId = PostFinanceHelper.ROUNDING_ADJUSTMENT,
                    Name = roundingDescription,
                    Quantity = 1,
                    AmountInclTax = roundingDifference,
                    AmountExclTax = Math.Max(0m, subTotalWithoutDiscountExclTax - itemsExclSum),
                    Type = PostFinanceLineItem.TypeFee
                });
            }

            // The subtotal discount is entered as a negative line so it lowers the sum.
            if (subTotalDiscountInclTax > 0)
            {
                var discountDescription = await _localizationService.GetResourceAsync(
                PostFinanceHelper.SUBTOTAL_DISCOUNT_LF);

                sources.Add(new PostFinanceLineSource
                {
                    UniqueId = PostFinanceHelper.SUBTOTAL_DISCOUNT_PREFIX,
                    Name = discountDescription,
                    Quantity = 1,
                    AmountInclTax = -subTotalDiscountInclTax,
                    AmountExclTax = -subTotalDiscountExclTax,
                    Type = PostFinanceLineItem.TypeDiscount
                });
            }

            // Shipping totals can be null when shipping cannot be computed; then no shipping line
            // is added.
            var (shippingInclTax, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);

            if (shippingInclTax.HasValue && shippingInclTax.Value > 0)
            {
                var shippingName = await GetSelectedShippingNameAsync(customer, storeId);

                // The selected shipping option's name is preferred; the generic resource is used
                // only when none is stored.
                if (string.IsNullOrWhiteSpace(shippingName))
                    shippingName = await _localizationService.GetResourceAsync(PostFinanceHelper.SHIPPING_LF);

                sources.Add(new PostFinanceLineSource
                {
                    UniqueId = PostFinanceHelper.SHIPPING,
                    Name = shippingName,
                    Quantity = 1,
                    AmountInclTax = shippingInclTax.Value,
                    AmountExclTax = shippingExclTax ?? shippingInclTax.Value,
                    Type = PostFinanceLineItem.TypeShipping
                });
            }

            // The fee is looked up for this plugin's system name, so fees of other payment methods
            // are ignored.
            var handlingFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);

            if (handlingFee > 0)
            {
                // The raw fee is run through the tax service twice to get tax-inclusive and
                // tax-exclusive figures.
                var (paymentFeeInclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(handlingFee, true, customer);
                var (paymentFeeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(handlingFee, false, customer);

                if (paymentFeeInclTax > 0)
                {
                    sources.Add(new PostFinanceLineSource
                    {
                        UniqueId = PostFinanceHelper.HANDLING,
                        Name = await _localizationService.GetResourceAsync(PostFinanceHelper.PAYMENT_FEE_LF),
                        Quantity = 1,
                        AmountInclTax = paymentFeeInclTax,
                        AmountExclTax = paymentFeeExclTax,
                        Type = PostFinanceLineItem.TypeFee
                    });
                }
            }

            // The order total is computed with the payment method fee included; the order-level
            // discount, applied gift cards and reward points amount are taken from it.
            var (_, orderTotalDiscountAmount, _, appliedGiftCards, _, redeemedRewardPointsAmount) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);

            // The order discount applies to the total, so the same negative amount is used with
            // and without tax.
            if (orderTotalDiscountAmount > 0)
            {
                sources.Add(new PostFinanceLineSource
                {
                    UniqueId = PostFinanceHelper.ORDER_DISCOUNT,
                    Name = await _localizationService.GetResourceAsync(PostFinanceHelper.ORDER_DISCOUNT_LF),
                    Quantity = 1,
                    AmountInclTax = -orderTotalDiscountAmount,
                    AmountExclTax = -orderTotalDiscountAmount,
                    Type = PostFinanceLineItem.TypeDiscount
                });
            }

            // One shared name is loaded once for all gift card lines.
            var giftCardDescription = await _localizationService.GetResourceAsync(PostFinanceHelper.GIFT_CARD_LF);

            // A null list counts as empty; each card with a positive usable amount gets its own
            // line, e.g. gift card 7 gives "giftcard7".
            foreach (var giftCard in appliedGiftCards ?? [])
            {
                if (giftCard?.GiftCard is not null && giftCard.AmountCanBeUsed > 0)
                {
                    sources.Add(new PostFinanceLineSource
                    {
                        UniqueId = $"{PostFinanceHelper.giftCardsPrefix}{FormatInt64(giftCard.GiftCard.Id)}",
                        Name = giftCardDescription,
                        Quantity = 1,
                        AmountInclTax = -giftCard.AmountCanBeUsed,
                        AmountExclTax = -giftCard.AmountCanBeUsed,
                        Type = PostFinanceLineItem.TypeDiscount
                    });
                }
            }

            // Reward points are a negative line of the redeemed money amount, the same with and
            // without tax.
            if (redeemedRewardPointsAmount > 0)
            {
                sources.Add(new PostFinanceLineSource
                {
                    UniqueId = PostFinanceHelper.REWARD_POINTS,
                    Name = await _localizationService.GetResourceAsync(PostFinanceHelper.REWARD_POINTS_LF),
                    Quantity = 1,
                    AmountInclTax = -redeemedRewardPointsAmount,
                    AmountExclTax = -redeemedRewardPointsAmount,
                    Type = PostFinanceLineItem.TypeDiscount
                });
            }
            // The list keeps insertion order, which fixes the order of lines sent to PostFinance.
            return sources;
        }
        #endregion
    }
}
