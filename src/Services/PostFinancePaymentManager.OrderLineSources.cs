/*
 * Turns an order into a list of line sources, one per order item followed by optional adjustment,
 * discount, shipping, fee, gift card and reward point lines, where deductions carry negative
 * amounts. Item names are localized in the customer's language. Every amount is copied from the
 * stored order values with no exchange rate applied. Lines are appended in a fixed order, and each
 * line depends only on whether its source value is positive or present.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <summary>
    /// Reads items, gift card history and the reward points entry through the injected services and
    /// never writes anything back.
    /// </summary>
    private async Task<List<PostFinanceLineSource>> BuildOrderLineSourcesAsync(Order order)
    {
        var result = new List<PostFinanceLineSource>();
        // Running sums of the item price fields, used after the loop to find a gap between the
        // items and the order subtotal.
        var productsTotal = decimal.Zero;
        var productsExclTax = decimal.Zero;

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        foreach (var orderItem in orderItems)
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

            // A missing product or a blank localized name falls back to "Product #" plus the
            // product id, so product 42 becomes "Product #42".
            var name = product != null
                ? await _localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId)
                : null;

            // PriceInclTax and PriceExclTax are passed as the line amounts unchanged, and Quantity
            // is carried separately; the unique id is the helper's product prefix followed by the
            // order item id.
            result.Add(new PostFinanceLineSource
            {
                UniqueId = $"{PostFinanceHelper.productPrefix}{orderItem.Id}",
                Name = !string.IsNullOrWhiteSpace(name) ? name : $"Product #{orderItem.ProductId}",
                Quantity = orderItem.Quantity,
                AmountInclTax = orderItem.PriceInclTax,
                AmountExclTax = orderItem.PriceExclTax,
                Type = PostFinanceLineItem.TypeProduct,
                Sku = product?.Sku,
                ShippingRequired = product?.IsShipEnabled
            });

            // The price fields are summed as they are, without multiplying by Quantity, which
            // matches how they were put on the line.
            productsTotal += orderItem.PriceInclTax;
            productsExclTax += orderItem.PriceExclTax;
        }

        // Rounding adjustment
        var difference = order.OrderSubtotalInclTax - productsTotal;
        // Only a positive gap above half a cent adds a line. For example, subtotal 100.00 and
        // items 99.99 give a 0.01 line, while items totalling 100.02 give no line at all. The
        // excl-tax part is floored at zero.
        if (difference > 0.005m)
        {
            result.Add(new PostFinanceLineSource
            {
                UniqueId = "rounding_adjustment",
                Name = await _localizationService.GetResourceAsync("rounding.closed"),
                Quantity = 1,
                AmountInclTax = difference,
                AmountExclTax = Math.Max(0, order.OrderSubtotalExclTax - productsExclTax),
                Type = PostFinanceLineItem.TypeFee
            });
        }

        // Subtotal discounts are stored as positive values on the order and are negated here, so
        // the line reduces the total.
        if (order.OrderSubTotalDiscountInclTax > 0)
        {
            result.Add(new PostFinanceLineSource
            {
                UniqueId = "order_total_discount",
                Name = await _localizationService.GetResourceAsync("order.summary.orderdiscount"),
                Quantity = 1,
                AmountInclTax = -order.OrderSubTotalDiscountInclTax,
                AmountExclTax = -order.OrderSubTotalDiscountExclTax,
                Type = PostFinanceLineItem.TypeDiscount,
            });
        }

        // Shipping uses the order's shipping method text as its name when it has one, and
        // otherwise the localized resource.
        if (order.OrderShippingInclTax > 0)
        {
            result.Add(new PostFinanceLineSource
            {
                UniqueId = "shipping",
                Name = string.IsNullOrWhiteSpace(order.ShippingMethod)
                    ? await _localizationService.GetResourceAsync("order.summary.shipping")
                    : order.ShippingMethod,
                Quantity = 1,
                AmountInclTax = order.OrderShippingInclTax,
                AmountExclTax = order.OrderShippingExclTax,
                Type = PostFinanceLineItem.TypeShipping
            });
        }

        if (order.PaymentMethodAdditionalFeeInclTax > 0)
        {
            result.Add(new PostFinanceLineSource
            {
                UniqueId = "payment_method_fee",
                Name = await _localizationService.GetResourceAsync("order.summary.paymentmethodadditionalfee"),
                Quantity = 1,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
                Type = PostFinanceLineItem.TypeFee,
            });
        }

        // The order has a single OrderDiscount value, so that negated value is used for both the
        // incl-tax and excl-tax amounts.
        if (order.OrderDiscount > 0)
        {
            result.Add(new PostFinanceLineSource
            {
                UniqueId = "order_discount",
                Name = await _localizationService.GetResourceAsync("plugins.payments.postfinancecheckout.fields.orderDiscount"),
                Quantity = 1,
                AmountInclTax = -order.OrderDiscount,
                AmountExclTax = -order.OrderDiscount,
                Type = PostFinanceLineItem.TypeDiscount
            });
        }

        // The label is loaded once and shared by every gift card line. The unique id includes the
        // usage id, so several cards on one order still get distinct ids.
        var giftCardLabel = await _localizationService.GetResourceAsync($"plugins.payments.postfinancecheckout.fields.{PostFinanceHelper.giftCardsPrefix.ToLowerInvariant()}");
        var giftCardHistory = await _giftCardService.GetGiftCardUsageHistoryAsync(order);
        foreach (var usage in giftCardHistory)
        {
            // Usages with no positive used value are skipped, so they add no zero lines.
            if (usage.UsedValue > 0)
            {
                result.Add(new PostFinanceLineSource
                {
                    UniqueId = $"{PostFinanceHelper.giftCardsPrefix}_{usage.Id}",
                    Name = giftCardLabel,
                    Quantity = 1,
                    AmountInclTax = -usage.UsedValue,
                    AmountExclTax = -usage.UsedValue,
                    Type = PostFinanceLineItem.TypeDiscount
                });
            }
        }

        // A line is added only when the entry loads and has a positive UsedAmount. Its unique id
        // is a constant, so there is at most one reward points line.
        if (order.RedeemedRewardPointsEntryId != null)
        {
            var redeemedRewardEntry =
                await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (redeemedRewardEntry != null && redeemedRewardEntry.UsedAmount > 0)
            {
                result.Add(new PostFinanceLineSource
                {
                    UniqueId = PostFinanceHelper.REWARD_POINTS,
                    Name = await _localizationService.GetResourceAsync($"plugins.payments.postfinancecheckout.fields.{PostFinanceHelper.REWARD_POINTS.ToLowerInvariant()}"),
                    Quantity = 1,
                    AmountInclTax = -redeemedRewardEntry.UsedAmount,
                    AmountExclTax = -redeemedRewardEntry.UsedAmount,
                    Type = PostFinanceLineItem.TypeDiscount
                });
            }
        }

        return result;
    }
}
