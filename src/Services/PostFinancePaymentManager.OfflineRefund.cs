/*
 * Mirrors a refund made at PostFinance onto the nopCommerce order. The transaction's refunded
 * amount is compared with the amount already recorded in a generic attribute. The difference is
 * converted back through the order's currency rate. Then either a full or partial offline refund
 * is applied, or a note asks the merchant to adjust the order by hand. The recorded amount is then
 * advanced so the same refund is not applied twice.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Authentication;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    private async Task RefundOrderAsync(Order order, PostFinanceTransaction transaction)
    {
        // When the transaction carries no currency, the currency stored on the order at checkout
        // is used.
        var currencyCode = !string.IsNullOrWhiteSpace(transaction.Currency)
            ? transaction.Currency
            : await _genericAttributeService.GetAttributeAsync<string>(order, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute);

        // Amounts are rounded to the currency's precision, and nothing happens when no refund
        // exists.
        var refundedAmount = PostFinanceAmountHelper.Round(transaction.RefundedAmount, currencyCode);
        if (refundedAmount <= 0)
            return;
        var refundInProgress = await IsRefundInProgressAsync(order);

        // While a refund is in progress nothing is applied. The recorded amount is not advanced,
        // so the difference is picked up on a later call.
        if (!refundInProgress)
        {
            var recordedRefundedAmount = await GetDecimalAttributeAsync(order, PostFinanceCheckoutDefaults.RefundedAmountAttribute) ?? 0;
            var missingRefundAmount = PostFinanceAmountHelper.Round(refundedAmount - recordedRefundedAmount, currencyCode);
            // Example: 30.00 refunded with 20.00 recorded gives 10.00 missing. A difference below
            // one smallest unit is treated as already recorded.
            if (missingRefundAmount < PostFinanceAmountHelper.SmallestUnit(currencyCode))
                return;

            // The order is reloaded before the refund calls so they work on current totals.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            var formattedRefundedAmount = FormatAmount(refundedAmount, currencyCode);
            var currencyRate = await GetOrderCurrencyRateAsync(order);

            var transactionTotal = transaction.CompletedAmount > 0 ? transaction.CompletedAmount : transaction.AuthorizationAmount;
            // The completed amount is used when positive, otherwise the authorized amount.
            // Example: with a smallest unit of 0.01 and a total of 100.00, any refund from 99.995
            // upward counts as full, which absorbs half-unit rounding.
            var isFullRefund = transactionTotal > 0
                && refundedAmount >= PostFinanceAmountHelper.Round(transactionTotal, currencyCode) - PostFinanceAmountHelper.SmallestUnit(currencyCode) / 2m;
            var maxRefundAmount = order.OrderTotal - order.RefundedAmount;
            // Example: 10.00 missing at a rate of 0.95 gives 10.526…, rounded away from zero to
            // 10.53. The result is capped at what remains of the order total, and a full refund
            // always takes the whole remainder.
            var refundAmount = Math.Round(missingRefundAmount / currencyRate, 2, MidpointRounding.AwayFromZero);
            if (isFullRefund || refundAmount > maxRefundAmount)
                refundAmount = maxRefundAmount;

            if (_showDebugInfo)
                await LogDebugAsync($"  {order.Id} new transaction: missing refund amount: {FormatAmount(refundedAmount, currencyCode)} - {FormatAmount(recordedRefundedAmount, currencyCode)} = {FormatAmount(missingRefundAmount, currencyCode)}, order rate: {currencyRate}, computed refund amount: {refundAmount}, full transaction: {isFullRefund}, old refunded amount: {order.RefundedAmount}, payment status: {order.PaymentStatus}");

            // A full offline refund is used only when nothing was refunded in nopCommerce before;
            // otherwise the remainder goes through the partial refund branch.
            if (isFullRefund && order.RefundedAmount <= 0 && _orderProcessingService.CanRefundOffline(order))
            {
                await _orderProcessingService.RefundOfflineAsync(order);
                await SaveOrderNoteAsync(order, $"PostFinance Checkout transaction #{transaction.Id}: Offline refund processed for {formattedRefundedAmount}", false, false);
            }
            else if (refundAmount >= 0.01m && _orderProcessingService.CanPartiallyRefundOffline(order, refundAmount))
            {
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, refundAmount);
                await SaveOrderNoteAsync(order, $"PostFinance Checkout transaction #{transaction.Id}: Offline partial refund processed, Amount: {FormatAmount(missingRefundAmount, currencyCode)}, Full Amount: {FormatAmount(refundedAmount, currencyCode)}, Refund Amount: {refundAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)}", false, false);
            }
            else
            {
                // When neither refund is allowed, only a merchant-visible note records the amount
                // so the order can be adjusted by hand.
                await SaveOrderNoteAsync(order,
                    $"PostFinance Checkout transaction #{transaction.Id}: Amount refunded: {FormatAmount(missingRefundAmount, currencyCode)}. It seems that the order was refunded partially. Please refund the order with the amount Order-Total - {formattedRefundedAmount} @ the Payment Provider (if possible) or mark the order as Refunded and manually adjust the order. Payment status : {order.PaymentStatus}, Refunded amount {order.RefundedAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)} Total:{order.OrderTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)}", true, false);
            }

            // The recorded amount advances even when only a note was written, so the next call
            // finds nothing missing and does not repeat the note.
            await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.RefundedAmountAttribute, refundedAmount);
        }
    }
}
