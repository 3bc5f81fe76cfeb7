/*
 * Reconciles one PostFinance transaction with its nopCommerce order. Under a lock keyed on the
 * order GUID, the order is reloaded. A transaction whose id differs from the stored authorization
 * reference is accepted only if it is one of the order's stored attempts, is in a successfully
 * paid state and the order is still pending. In that case payment confirmation runs first. The
 * state text is then compared with the stored result to decide whether fields and notes are
 * written. A possible double payment is detected, and unless one is found a state-specific handler
 * runs last.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using IWorkContext = Nop.Core.IWorkContext;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Centralised payment management code
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <summary>
    /// Check transaction
    /// </summary>
    /// <param name="transaction">Transaction</param>
    /// <param name="order">Order</param>
    public virtual async Task CheckTransactionAsync(PostFinanceTransaction transaction, Order order)
    {
        // Nothing is done for a missing transaction or order, or for a non-positive transaction
        // id, since every later match compares against that id.
        if (transaction is null || order is null || transaction.Id <= 0)
            return;

        // Concurrent webhook and postback calls for the same order wait here. The lock is released
        // when the method returns, including on each early return below.
        using var _ = await PostFinanceOrderLock.LockAsync(order.OrderGuid, 30000);

        // Load the latest saved order after acquiring the lock.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        // A deleted or vanished order is left untouched.
        if (order is null || order.Deleted)
            return;

        // Do not update orders paid by another payment method.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return;

        var state = ResolveState(transaction);

        // This branch handles a transaction that is not the one stored as the authorization
        // reference. It must pass three gates before it may affect the order.
        if (!HasInt64Value(order.AuthorizationTransactionId, transaction.Id))
        {
            // First gate: the id has to appear among the attempts recorded for this order;
            // otherwise it is ignored.
            if (!(await GetPreviousTransactionAttemptsAsync(order)).Any(stored => stored.TransactionId == transaction.Id))
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"Unmatched PostFinance transaction {transaction.Id} is not stored for order {order.Id}, so it was ignored.");

                return;
            }

            // Second gate: only a successfully paid state may take over an order from a different
            // reference, so weaker states are dropped.
            if (!IsSuccessfullyPaidState(state))
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"Unmatched PostFinance transaction {transaction.Id} on order {order.Id} was ignored because it has weak state {transaction.State}; the reference and stored transaction ids do not match {order.AuthorizationTransactionId}.");

                return;
            }

            // Third gate: an order that has left Pending keeps its payment status, and only
            // merchant-visible notes flag the case.
            if (order.PaymentStatus != PaymentStatus.Pending)
            {
                // A completed or fulfilled transaction that is not already the stored capture gets
                // a note, and the method stops before the authorization check.
                if (IsCompletedOrFulfilledState(state) && !HasInt64Value(order.CaptureTransactionId, transaction.Id))
                {
                    await SaveOrderNoteAsync(order,
                        $"PostFinance transaction {transaction.Id} ({transaction}) was received while the nopCommerce order already has a final payment status. Transaction state: {GetNormalizedTransactionState(transaction)}; stored status: {order.PaymentStatus}; stored references: {order.AuthorizationTransactionId}. The reference contains a different PostFinance transaction id, so the nopCommerce payment status was not changed.",
                        true);
                    return;
                }

                if (state == PostFinanceTransactionState.Authorized)
                {
                    await SaveOrderNoteAsync(order,
                        $"PostFinance transaction {transaction.Id} ({transaction}) is an authorization received while the nopCommerce order already has a final payment status; stored status: {order.PaymentStatus}; stored references: {order.AuthorizationTransactionId}. The reference contains a different PostFinance transaction id, so the nopCommerce payment status was not changed.",
                        true);
                }

                return;
            }

            // For a pending order and a paid stored attempt, confirmation runs first. The order is
            // then reloaded so later steps work on the state that call left behind.
            await ProcessPaymentConfirmationAsync(order, transaction.Id);
            order = await _orderService.GetOrderByIdAsync(order.Id);
        }

        var statusText = GetNormalizedTransactionState(transaction);
        // A null stored result counts as empty and case is ignored. For example, a stored
        // AUTHORIZED and an incoming authorized give changed = false, so no fields or notes are
        // rewritten.
        var changed = !string.Equals(order.AuthorizationTransactionResult ?? string.Empty, statusText, StringComparison.OrdinalIgnoreCase);
        var doublePayment = false;

        // Double payment means this completed transaction differs from the capture on a paid or
        // refunded order, and that capture id is itself one of the order's stored attempts.
        if (IsCompletedOrFulfilledState(state)
            && IsPaidOrRefundedStatus(order.PaymentStatus)
            && IsValidInt64(order.CaptureTransactionId)
            && !HasInt64Value(order.CaptureTransactionId, transaction.Id))
        {
            var captureId = GetInt64Value(order.CaptureTransactionId);
            doublePayment = (await GetPreviousTransactionAttemptsAsync(order)).Any(stored => stored.TransactionId == captureId);
        }

        var methodName = transaction.GetPaymentMethodName();
        var connectorName = transaction.GetConnectorName();

        if (_showDebugInfo)
            await LogDebugAsync($"Order {order.Id} received a PostFinance transaction. Order payment status: {order.PaymentStatus}; transaction id: {transaction.Id}; transaction Authorization: {statusText}; stored Authorization: {order.AuthorizationTransactionResult}; transaction state: {state}; changed: {changed}; double payment: {doublePayment}; transaction: {transaction}; completed amount: {transaction.CompletedAmount}; refunded amount: {transaction.RefundedAmount}");

        if (changed)
        {
            order.AuthorizationTransactionResult = statusText;

            // Do not overwrite an existing cached method name.
            if (string.IsNullOrWhiteSpace(order.AuthorizationTransactionCode) && !string.IsNullOrWhiteSpace(methodName))
                order.AuthorizationTransactionCode = methodName;

            // A double payment never takes over the capture fields.
            if (IsCompletedOrFulfilledState(state) && !doublePayment)
            {
                // The first Completed/Fulfill transaction becomes the nop capture transaction.
                // In case of double payment the nop transaction reference keeps the first transaction.
                if (string.IsNullOrWhiteSpace(order.CaptureTransactionId)
                    || HasInt64Value(order.CaptureTransactionId, transaction.Id))
                {
                    // The capture reference is set only when it is empty or already this
                    // transaction, so a later, different completion leaves the first one in place.
                    order.CaptureTransactionId = FormatInt64(transaction.Id);
                    order.CaptureTransactionResult = statusText;
                }
            }

            // The order is saved before the notes, so the notes describe a state that is already
            // stored.
            await _orderService.UpdateOrderAsync(order);

            var stateText =
                $"PostFinance transaction {transaction.Id} state changed to {statusText}; " +
                $"transaction: {transaction}; " +
                $"completed amount: {FormatAmount(transaction.CompletedAmount, transaction.Currency)}; " +
                $"refunded amount: {FormatAmount(transaction.RefundedAmount, transaction.Currency)}; " +
                $"payment method: {methodName ?? "-"}; payment connector: {connectorName ?? "-"}";

            var failureText = transaction.GetFailureText(null);
            if (!string.IsNullOrWhiteSpace(failureText))
                stateText += $". Transaction failure text: {failureText}";

            await SaveOrderNoteAsync(order, stateText);

            await AddOrderNoteAsync(order, transaction);

            // Save payment method once for strong states.
            if (IsSuccessfullyPaidState(state))
                await SynchronizePaymentMethodCustomValueAsync(order, transaction);

            if (doublePayment)
            {
                await SaveOrderNoteAsync(order,
                    $"PostFinance transaction {transaction.Id} state changed to {statusText}, but it was not applied as the nopCommerce payment state because the order already has a different completed/fulfilled transaction {order.CaptureTransactionId}. This state likely indicates a double payment and requires merchant review.",
                    true);
            }
        }

        // For a double payment the state handlers are skipped, so the existing capture keeps
        // driving the payment status.
        if (doublePayment)
            return;

        // The handlers run even when the state text is unchanged; only their notes are gated on
        // changed. States not listed here do nothing further.
        switch (state)
        {
            case PostFinanceTransactionState.Authorized:
                await ApplyTransactionStateAsync(transaction, order);
                break;

            case PostFinanceTransactionState.Completed:
            case PostFinanceTransactionState.Fulfill:
                await ProcessCompletedOrFulfilledAsync(transaction, order);

                if (state == PostFinanceTransactionState.Fulfill && changed)
                    await SaveOrderNoteAsync(order, $"PostFinance transaction {transaction.Id} state changed to FULFILL.");

                // Shipping information is saved for completed, fulfilled and declined transactions
                // alike.
                await SaveShippingInfoAsync(transaction, order);
                break;

            case PostFinanceTransactionState.Decline:
                if (changed)
                    await SaveOrderNoteAsync(order, $"PostFinance transaction {transaction.Id} state changed to DECLINE.", true);

                await SaveShippingInfoAsync(transaction, order);
                break;

            case PostFinanceTransactionState.Voided:
                await VoidAuthorizedOrderAsync(order, transaction);
                break;

            case PostFinanceTransactionState.Failed:
                if (changed)
                    await SaveOrderNoteAsync(order, $"PostFinance transaction {transaction.Id} state changed to FAILED{(string.IsNullOrWhiteSpace(transaction.GetFailureText(null)) ? "" : $": {transaction.GetFailureText(null)}")}.");

                break;
        }
    }
}
