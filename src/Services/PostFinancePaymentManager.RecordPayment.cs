/*
 * Records how a checkout transaction paid for an order and notes any gap between that payment and
 * the order's final total. RecordCartChangedPaymentAsync writes the transaction id onto the order
 * and saves the amount, currency, rate, space id and a zero refunded total as order attributes. It
 * also keeps the ids of other attempts and adds order notes. When the submitted figures differ
 * from the order's own figures, the saved amount and currency are overwritten with the order's.
 * BuildLineItemsAsync turns an order's lines into provider line items through
 * PostFinanceLineItemBuilder.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Orders;
using System.Globalization;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    public async Task RecordCartChangedPaymentAsync(Order order, (long transactionId, decimal? amount, string currency, decimal? currencyRate) attempt, PostFinanceTransaction transaction, PostFinancePendingCheckout pending, string source, bool cartChanged)
    {
        PostFinanceCheckoutSettings settings = await LoadSettingsAsync(order.StoreId);
        // The attempt's recorded values come first. Missing ones fall back to the transaction's
        // authorization amount and currency, and the rate falls back to 1. Codes are trimmed and
        // upper-cased, so " chf" becomes "CHF".
        var submittedAmount = attempt.amount ?? transaction.AuthorizationAmount;
        var submittedCurrency = string.IsNullOrWhiteSpace(attempt.currency) ? (transaction.Currency ?? "").Trim().ToUpperInvariant() : attempt.currency!.Trim().ToUpperInvariant();
        var rate = attempt.currencyRate ?? Decimal.One;

        // The order is reloaded before it is changed, and the reloaded copy is the one updated and
        // given attributes.
        var currentOrder = await _orderService.GetOrderByIdAsync(order.Id);
        currentOrder.AuthorizationTransactionId = FormatInt64(transaction.Id);
        // The result and code left by any earlier authorization are cleared, so only the new
        // transaction id remains.
        currentOrder.AuthorizationTransactionResult = "";
        currentOrder.AuthorizationTransactionCode = null;
        await _orderService.UpdateOrderAsync(currentOrder);

        await SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.TransactionAmountAttribute, submittedAmount);
        await _genericAttributeService.SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute, submittedCurrency);
        await SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.CurrencyRateAttribute, rate);
        await _genericAttributeService.SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.SpaceIdAttribute, pending.SpaceId.ToString(CultureInfo.InvariantCulture));
        // The refunded total starts at 0 for this transaction; RefundAsync adds each refund to
        // this attribute.
        await SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.RefundedAmountAttribute, 0M);

        // The other attempt ids are saved only when there are any, so a blank result leaves any
        // earlier value untouched.
        var others = pending.OtherAttempts(transaction.Id);
        if (!string.IsNullOrWhiteSpace(others))
            await _genericAttributeService.SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.PreviousTransactionsAttribute, others);

        await SaveOrderNoteAsync(currentOrder, $"{PostFinanceCheckoutDefaults.CreatedAfterPaymentNotePrefix}{source}" + $". Transaction ID: {transaction.Id}" + $". Submitted Amount: {FormatAmount(submittedAmount, submittedCurrency)}" + $". Space ID: {pending.SpaceId}" + $". Merchant Reference: {pending.MerchantReference}" + ".");
        // Recomputes the payable amount in the payment currency from the order total. A match
        // needs AreEqual to accept the two amounts for the submitted currency and the currency
        // codes to be equal when case is ignored.
        var (capturedAmount, paymentCurrency, _) = await AmountCalculationAsync(currentOrder.OrderTotal, currentOrder, settings.SupportMultiCurrency);
        var capturedCurrency = paymentCurrency.CurrencyCode.Trim().ToUpperInvariant();
        var totalMatches = PostFinanceAmountHelper.AreEqual(capturedAmount, submittedAmount, submittedCurrency) && string.Equals(capturedCurrency, submittedCurrency, StringComparison.OrdinalIgnoreCase);
        if (!totalMatches)
        {
            // On a mismatch a note with both figures is saved, and the order's amount and currency
            // replace the submitted ones, so the attributes describe the final order.
            await SaveOrderNoteAsync(currentOrder, "PostFinance transaction " + $"{transaction.Id} " + $"was created for {FormatAmount(submittedAmount, submittedCurrency)}." + $" The final order total is {FormatAmount(capturedAmount, capturedCurrency)}" + $" {currentOrder.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)}." + $"{(cartChanged ? " The cart changed during checkout." : "")}", true);
            await SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.TransactionAmountAttribute, capturedAmount);
            await _genericAttributeService.SaveAttributeAsync(currentOrder, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute, capturedCurrency);
        }
        else if (cartChanged)
        {
            // When the amounts match but the cart changed, only this note is added and the saved
            // attributes stay as submitted.
            await SaveOrderNoteAsync(currentOrder, "PostFinance transaction " + $"{transaction.Id} " + $"was created for {FormatAmount(submittedAmount, submittedCurrency)}" + " while the payment page was open. nopCommerce recalculates and confirms the final order total after the redirect returns. Provider authorization is not performed until fulfillment.");
        }
    }

    private async Task<List<PostFinanceLineItemCreate>> BuildLineItemsAsync(Order order, decimal rate, decimal amount, string currencyCode)
    {
        // The rounding line description is localized before the builder runs, so any rounding item
        // it adds carries the store's text.
        var sources = await BuildOrderLineSourcesAsync(order);
        var roundingDescription = await _localizationService.GetResourceAsync(PostFinanceCheckoutDefaults.RoundingResourceName);
        return PostFinanceLineItemBuilder.Build(sources, rate, amount, currencyCode, roundingDescription);
    }
}
