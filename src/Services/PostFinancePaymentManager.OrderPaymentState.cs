/*
 * Applies webhook outcomes to an order's payment status and keeps the list of transaction attempts
 * stored on the order. Each status method reloads the order by id first, so its checks run on the
 * persisted status and not on the caller's copy. An authorized order whose capture is in progress
 * is neither marked paid nor voided.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    private async Task ProcessPendingOrAuthorizedOrderAsync(Order order, PostFinanceTransaction transaction)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id);

        // The pattern binds before &&, so this reads as (Pending or Authorized) and
        // CanMarkOrderAsPaid.
        if (order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized && _orderProcessingService.CanMarkOrderAsPaid(order))
        {
            // Only authorized orders are checked for a running capture; pending orders go straight
            // to verification.
            var captureInProgress = order.PaymentStatus == PaymentStatus.Authorized && await IsCaptureInProgressAsync(order);
            if (captureInProgress)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"ProcessWebhook: authorized order found, the order stays authorized. Order ID: {order.Id}");
            }
            else
            {
                // The amount is verified before any capture data or paid status is written.
                await VerifyTransactionAmountAsync(order, transaction);

                // An existing capture transaction id is kept; only an empty one is filled from
                // this transaction.
                if (string.IsNullOrWhiteSpace(order.CaptureTransactionId))
                {
                    order.CaptureTransactionId = FormatInt64(transaction.Id);
                    order.CaptureTransactionResult = GetNormalizedTransactionState(transaction);
                    await _orderService.UpdateOrderAsync(order);
                }

                await _orderProcessingService.MarkOrderAsPaidAsync(order);
            }
        }
    }

    private async Task VoidAuthorizedOrderAsync(Order order, PostFinanceTransaction transaction)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id);

        // Voiding happens only for authorized orders that the order processing service allows to
        // void offline, and only when no capture is running.
        if (order.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order))
        {
            var captureInProgress = await IsCaptureInProgressAsync(order);
            if (!captureInProgress)
            {
                await _orderProcessingService.VoidOfflineAsync(order);
                await SaveOrderNoteAsync(order, $"Paid order voided. Transaction '{transaction.Id}' is fulfilled, no further actions are performed on it.", false, false);
            }
        }
    }

    /// <summary>
    /// Puts the current attempt at the front of the stored history and removes it from the rest.
    /// For example, current 7 and history [5, 7, 0] give [7, 5]. When there is no current
    /// transaction id, nothing is saved.
    /// </summary>
    private async Task RefreshOrderPaymentDataAsync(Order order)
    {
        var current = await GetCurrentTransactionAttemptAsync(order);
        if (current.transactionId <= 0)
            return;

        var previousAttempts = await GetPreviousTransactionAttemptsAsync(order);
        var attempts = previousAttempts
            .Where(t => t.TransactionId > 0 && t.TransactionId != current.transactionId)
            .ToList();
        attempts.Insert(0, current);

        await SaveAttemptsAsync(order, attempts);
    }
}
