/*
 * Reads the created-after-payment flag, captures an authorized PostFinance transaction online,
 * handles completed or fulfilled transactions, records delivery decisions as order notes, and
 * gives the money back when no order could be created. CaptureAsync sets a short-lived cache flag
 * keyed on the order id before it fetches the transaction. A finally block removes that flag only
 * when the capture result carries errors, so a successful capture leaves it in place until it
 * expires. Capture and reversal branch on the resolved transaction state. Only an authorized
 * transaction is completed online or voided. A completed or fulfilled one is treated as already
 * paid, or is refunded in full. Any other state yields an error or a false result.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Capture, the order-created-after-payment flag, the completed/fulfilled step and the reversal of a paid transaction
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <summary>
    /// Whether the order was created from a paid transaction (set by CreateOrderFromCheckoutTransactionAsync)
    /// </summary>
    public virtual async Task<bool> IsOrderCreatedAfterPaymentAsync(Order order)
    {
        // An order that never had the attribute saved reads as false, so orders created the usual
        // way are not treated as created after payment.
        return await _genericAttributeService.GetAttributeAsync<bool>(order, PostFinanceCheckoutDefaults.CreatedAfterPaymentAttribute);
    }

    /// <summary>
    /// Completes an authorized transaction online
    /// </summary>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;

        var settings = await LoadSettingsAsync(order.StoreId);
        // A missing or unparsable authorization id comes back as zero or below, and the capture
        // stops with an error before any API call or cache write.
        var transactionId = GetInt64Value(order.AuthorizationTransactionId);
        if (transactionId <= 0)
        {
            result.AddError("Order missing PostFinance transaction id.");
            return result;
        }

        //while the key is set, the webhook leaves the authorized order to nopCommerce's capture
        var key = new CacheKey(string.Format(PostFinanceCheckoutDefaults.CaptureInProgressCacheKey, order.Id)) { CacheTime = 1 };
        // The flag is written before the transaction is fetched, so it covers the whole attempt,
        // including the conflict re-read; CacheTime = 1 keeps it only briefly even if the finally
        // block never runs.
        await _staticCacheManager.SetAsync(key, true);

        try
        {
            // Null means PostFinance has no such transaction, because GetTransactionAsync turns a
            // not-found response into null.
            var transaction = await GetTransactionAsync(transactionId, order.StoreId);
            if (transaction == null)
            {
                result.AddError($"Unable to capture PostFinance authorization {transactionId}.");
                return result;
            }

            var transactionState = ResolveState(transaction);

            if (_showDebugInfo)
            {
                await LogDebugAsync($"Capturing order {order.Id}, transaction {transactionId}, state {transaction.State}");
            }

            // Only an authorized transaction is completed online; a completed or fulfilled one is
            // reported as paid without any API call, and every other state is an error.
            if (transactionState == PostFinanceTransactionState.Authorized)
            {
                PostFinanceTransactionCompletion completion = null;
                try
                {
                    // A conflict usually means the transaction changed state meanwhile, so it is
                    // fetched again: if it is now completed or fulfilled the order counts as paid,
                    // otherwise the conflict is returned as an error together with the last known
                    // state.
                    completion = await _apiClient.CompleteOnlineAsync(transactionId, settings);
                }
                catch (PostFinanceException ex) when (ex.IsConflict)
                {
                    transaction = await GetTransactionAsync(transactionId, order.StoreId);
                    if (IsCompletedOrFulfilledState(ResolveState(transaction)))
                    {
                        result.NewPaymentStatus = PaymentStatus.Paid;
                        await SaveOrderNoteAsync(order, $"PostFinance transaction {transactionId} is already {GetNormalizedTransactionState(transaction)}.", false, false);
                    }
                    else
                    {
                        result.AddError($"Unable to capture PostFinance authorization {transactionId}: {ex.Message} Last state: {transaction?.State ?? "Unknown"}.");
                    }
                }

                // Completion stays null when the conflict branch ran, so this block is skipped and
                // the result set there stands.
                if (completion != null)
                {
                    // A pending completion is also accepted as paid, so the order is marked paid
                    // while PostFinance may still be processing it; the capture id recorded is the
                    // transaction id, not the completion id.
                    if (PostFinanceOperationState.IsSuccess(completion.State) ||
                        PostFinanceOperationState.IsPending(completion.State))
                    {
                        result.NewPaymentStatus = PaymentStatus.Paid;
                        result.CaptureTransactionId = FormatInt64(transactionId);
                        result.CaptureTransactionResult = completion.State;
                        await SaveOrderNoteAsync(order, $"PostFinance completion {completion.Id} for transaction {transactionId}: {completion.State}.", false, false);
                    }
                    else if (PostFinanceOperationState.IsFailed(completion.State))
                    {
                        var failureReason = completion.GetFailureText(null);
                        // The colon and reason are appended only when the failure text is
                        // non-blank, e.g. "…failed: Insufficient funds." versus "…failed.".
                        result.AddError($"PostFinance completion {completion.Id} for transaction {transactionId} failed{(string.IsNullOrWhiteSpace(failureReason) ? string.Empty : $": {failureReason}")}.");
                    }
                    else
                    {
                        result.AddError($"PostFinance completion {completion.Id} for transaction {transactionId} returned unexpected state: {completion.State}.");
                    }
                }
            }
            else if (IsCompletedOrFulfilledState(transactionState))
            {
                result.NewPaymentStatus = PaymentStatus.Paid;
                await SaveOrderNoteAsync(order, $"PostFinance transaction {transactionId} is already {GetNormalizedTransactionState(transaction)}.", false, false);
            }
            else
            {
                result.AddError($"Unable to capture PostFinance authorization {transactionId} in state {GetNormalizedTransactionState(transaction)}.");
            }
        }
        catch (PostFinanceException ex)
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync($"Unable to capture order {order.Id}: {ex.Message}");
            }

            // API errors report their own message.
            result.AddError(ex.Message);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync($"Unable to capture order {order.Id}: {ex.Message}");
            }

            // Other exceptions report the inner exception's message when there is one, which is
            // often more specific than the outer one.
            result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
        }
        finally
        {
            // On any error the flag is removed at once so later processing is not held back; on
            // success it stays until its cache time runs out.
            if (!result.Success)
            {
                await _staticCacheManager.RemoveAsync(key);
            }
        }

        return result;
    }

    /// <summary>
    /// A completed or fulfilled transaction: mark the order paid, then take over refunds made at PostFinance
    /// </summary>
    private async Task ProcessCompletedOrFulfilledAsync(PostFinanceTransaction transaction, Order order)
    {
        // Order matters: the order is first brought to paid, and only then are refunds recorded at
        // PostFinance applied to it.
        await ProcessPendingOrAuthorizedOrderAsync(order, transaction);
        await RefundOrderAsync(order, transaction);
    }

    /// <summary>
    /// The transaction carries only the delivery decision (FULFILL or DECLINE); it is kept as an admin note
    /// </summary>
    private async Task SaveShippingInfoAsync(PostFinanceTransaction transaction, Order order)
    {
        // Only the FULFILL and DECLINE states produce a note; every other state leaves the order
        // untouched.
        if (PostFinanceTransactionStatus.Is(transaction.State, PostFinanceTransactionStatus.Fulfill) ||
            PostFinanceTransactionStatus.Is(transaction.State, PostFinanceTransactionStatus.Decline))
        {
            //one note per decision: the state is checked again on every webhook and return
            var note = $"PostFinance transaction {transaction.Id} delivery decision: {GetNormalizedTransactionState(transaction)}.";
            // The check compares the exact note text, so a changed wording or transaction id would
            // add a new note alongside the old one.
            if (!(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any(orderNote => orderNote.Note == note))
                await SaveOrderNoteAsync(order, note, false, false);
        }
    }

    /// <summary>
    /// Whether the order's payment status is final (paid, refunded or voided)
    /// </summary>
    private Task<bool> IsInFinalStateAsync(Order order)
    {
        // Synchronous check wrapped in a completed task; voided counts as final alongside paid and
        // refunded.
        return Task.FromResult(IsPaidOrRefundedStatus(order.PaymentStatus) || order.PaymentStatus == PaymentStatus.Voided);
    }

    /// <summary>
    /// Gives the money back when no order could be created for a paid transaction: a full refund of a completed
    /// transaction, a void of an authorized one. The caller holds the order lock.
    /// </summary>
    private async Task<(bool, string)> RefundAndCancelAsync(PostFinanceTransaction transaction, int storeId, Guid orderGuid)
    {
        var settings = await LoadSettingsAsync(storeId);
        var state = ResolveState(transaction);

        try
        {
            // A completed or fulfilled transaction is refunded for its completed amount, falling
            // back to the authorization amount when no completed amount is set.
            if (IsCompletedOrFulfilledState(state))
            {
                var refund = await _apiClient.CreateRefundAsync(new PostFinanceRefundCreate
                {
                    Transaction = transaction.Id,
                    ExternalId = PostFinanceCheckoutDefaults.ReversalExternalIdPrefix + orderGuid.ToString("N"),
                    Type = "MERCHANT_INITIATED_ONLINE",
                    Amount = transaction.CompletedAmount > 0 ? transaction.CompletedAmount : transaction.AuthorizationAmount
                }, settings);

                // A pending refund counts as success; a null refund or any other state returns
                // false along with a message naming the refund and its state.
                var refunded = refund != null && (PostFinanceOperationState.IsSuccess(refund.State) || PostFinanceOperationState.IsPending(refund.State));
                return (refunded, $"PostFinance refund {refund?.Id} of transaction {transaction.Id}: {refund?.State}");
            }

            // An authorized transaction has not been captured yet, so it is voided rather than
            // refunded.
            if (state == PostFinanceTransactionState.Authorized)
            {
                var transactionVoid = await _apiClient.VoidOnlineAsync(transaction.Id, settings);

                var voided = transactionVoid != null && (PostFinanceOperationState.IsSuccess(transactionVoid.State) || PostFinanceOperationState.IsPending(transactionVoid.State));
                return (voided, $"PostFinance void {transactionVoid?.Id} of transaction {transaction.Id}: {transactionVoid?.State}");
            }

            // Any other state cannot be reversed here and is reported as false with the normalized
            // state.
            return (false, $"PostFinance transaction {transaction.Id} in state {GetNormalizedTransactionState(transaction)} can be neither refunded nor voided");
        }
        catch (PostFinanceException ex)
        {
            // Only PostFinance API errors are turned into a false result; any other exception
            // reaches the caller.
            return (false, ex.Message);
        }
    }
}
