/*
 * Confirms a webhook transaction for an order by promoting it from the stored attempt history to
 * the current authorization, and holds the helpers that write amounts, the attempt list and the
 * transaction state. Confirmation swaps the current attempt and the confirmed attempt, so the one
 * being replaced stays in the history. Amounts are written as invariant text, the form
 * GetDecimalAttributeAsync reads back through ParseInvariant.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Html;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    /// <summary>
    /// Represents the plugin service
    /// </summary>
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        #region Payment

        /// <summary>
        /// Processes a webhook payment confirmation.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="transactionId">Transaction identifier.</param>
        /// <returns>True when the order is confirmed for the transaction.</returns>
        public async Task<bool> ProcessPaymentConfirmationAsync(Order order, long transactionId)
        {
            // Reloads the order so the checks and writes below use the persisted authorization id.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            // A transaction that is already current counts as confirmed and changes nothing.
            if (HasInt64Value(order.AuthorizationTransactionId, transactionId))
                return true;

            var attempts = await GetPreviousTransactionAttemptsAsync(order);
            // On the value tuple, FirstOrDefault returns a default entry with id zero when nothing
            // matches, so the next check means "not found".
            var confirmed = attempts.FirstOrDefault(attempt => attempt.TransactionId == transactionId);

            if (confirmed.TransactionId <= 0)
                return false;

            var current = await GetCurrentTransactionAttemptAsync(order);
            // For example, current 9, history [8, 7] and a confirmation of 7 store [9, 8] and make
            // 7 current.
            var remaining = attempts.Where(attempt => attempt.TransactionId != transactionId).ToList();
            if (current.transactionId > 0)
                remaining.Insert(0, current);

            await SaveAttemptsAsync(order, remaining);

            // The result text is cleared to an empty string and the code to null, so no state from
            // the superseded transaction remains on those fields.
            order.AuthorizationTransactionId = FormatInt64(confirmed.TransactionId);
            order.AuthorizationTransactionResult = "";
            order.AuthorizationTransactionCode = null;
            await _orderService.UpdateOrderAsync(order);

            // Each attribute is overwritten only when the confirmed attempt has a value; otherwise
            // the value stored earlier stays.
            if (confirmed.Amount.HasValue)
                await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.TransactionAmountAttribute, confirmed.Amount.Value);

            if (!string.IsNullOrWhiteSpace(confirmed.Currency))
                await _genericAttributeService.SaveAttributeAsync(order, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute, confirmed.Currency);

            if (confirmed.Rate.HasValue)
                await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.CurrencyRateAttribute, confirmed.Rate.Value);

            // The refunded amount starts again at zero for the confirmed transaction.
            await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.RefundedAmountAttribute, 0M);
            await SaveOrderNoteAsync(order, $"PostFinance: Order {confirmed.TransactionId} has been confirmed. Superseded order {(current.transactionId > 0 ? FormatInt64(current.transactionId) : "none")}.");

            return true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Saves an amount using the culture-independent plugin amount format.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="key">Attribute key.</param>
        /// <param name="value">Amount to save.</param>
        private async Task SaveAttributeAsync(Order order, string key, decimal value) =>
            await _genericAttributeService.SaveAttributeAsync(order,
                key, PostFinanceAmountHelper.ToInvariant(value));

        /// <summary>
        /// Saves every transaction attempt.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="attempts">Attempts to save.</param>
        private async Task SaveAttemptsAsync(Order order,
            IEnumerable<(long,decimal?,string?,decimal?)> attempts)
        {
            // The whole serialized list replaces the stored attribute, so an empty list overwrites
            // the existing history.
            var serialized = PostFinancePendingCheckout.FormatAttempts(attempts);
            await _genericAttributeService.SaveAttributeAsync(order, PostFinanceCheckoutDefaults.PreviousTransactionsAttribute,
                serialized);
        }

        /// <summary>
        /// Updates the status result for the order.
        /// </summary>
        /// <param name="transactionId">PostFinance Checkout transaction id.</param>
        /// <param name="order">Current order.</param>
        /// <param name="fallbackState">Fallback transaction state.</param>
        private async Task SaveTransactionStateAsync(long transactionId, Order order, string? fallbackState)
        {
            // The transaction is fetched before the lock is taken, so a slow remote call does not
            // hold the order lock.
            string? state = null;

            try
            {
                var transaction = await GetTransactionAsync(transactionId, order.StoreId);
                state = GetNormalizedTransactionState(transaction);
            }
            catch (Exception ex)
            {
                // A failed fetch is logged rather than rethrown, and the fallback state is used
                // instead.
                await _logger.ErrorAsync($"Could not get transaction {transactionId}: {ex.Message}");
            }

            if (string.IsNullOrWhiteSpace(state))
                state = fallbackState;

            // Inside the lock the order is reloaded, and the state is written only when the order
            // still points at this transaction; a newer transaction's result is left untouched.
            using var _ = await PostFinanceOrderLock.LockAsync(order.OrderGuid);

            var persistedOrder = await _orderService.GetOrderByIdAsync(order.Id);
            if (!HasInt64Value(persistedOrder.AuthorizationTransactionId, transactionId))
                return;

            persistedOrder.AuthorizationTransactionResult = state;
            await _orderService.UpdateOrderAsync(persistedOrder);
            // The caller's order object is updated as well, so it matches the saved value.
            order.AuthorizationTransactionResult = state;
        }

        #endregion
    }
}
