/*
 * Voids a PostFinance authorization for an order, lists the account's payment method
 * configurations, and registers the store's webhook URL and listeners. VoidAsync reads the live
 * transaction state and sends a void only when it is Authorized; voided or failed transactions are
 * reported as voided without a call, while completed, fulfilled or declined ones give an error.
 * During the void it sets the order's capture-in-progress cache flag and removes it only when the
 * result fails. RegisterWebhookAsync reuses a matching webhook URL or creates one, then makes sure
 * a transaction listener and a refund listener exist for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            var order = voidPaymentRequest.Order;

            var settings = await LoadSettingsAsync(order.StoreId);
            // An id of zero or below gives an error before any cache flag is set or any API call
            // is made.
            var transactionId = GetInt64Value(order.AuthorizationTransactionId);
            if (transactionId <= 0)
            {
                result.AddError("Order missing PostFinance transaction id.");
                return result;
            }

            // This is the flag IsCaptureInProgressAsync reads, set with a cache time of 1; the
            // finally block removes it only when the result has errors, so after a successful void
            // it stays until it expires.
            var key = new CacheKey(string.Format(PostFinanceCheckoutDefaults.CaptureInProgressCacheKey, order.Id)) { CacheTime = 1 };
            await _staticCacheManager.SetAsync(key, true);

            try
            {
                var transaction = await GetTransactionAsync(transactionId, order.StoreId);
                if (transaction == null)
                {
                    result.AddError($"Unable to void PostFinance authorization {transactionId}.");
                    return result;
                }

                var transactionState = ResolveState(transaction);

                if (_showDebugInfo)
                {
                    await LogDebugAsync($"Marking failed authorization order {order.Id}, transaction {transactionId}, state {transaction.State}");
                }

                // Only an Authorized transaction is sent to the void API; every other state is
                // settled from the state alone.
                if (transactionState == PostFinanceTransactionState.Authorized)
                {
                    PostFinanceTransactionVoid transactionVoid = null;
                    try
                    {
                        transactionVoid = await _apiClient.VoidOnlineAsync(transactionId, settings);
                    }
                    catch (PostFinanceException ex) when (ex.IsConflict)
                    {
                        // On a conflict the transaction is fetched again and its new state
                        // decides: voided or failed counts as a finished void, completed or
                        // fulfilled is an error, and anything else reports the API message with
                        // the last known state.
                        transaction = await GetTransactionAsync(transactionId, order.StoreId);
                        transactionState = ResolveState(transaction);
                        if (transactionState == PostFinanceTransactionState.Voided ||
                            transactionState == PostFinanceTransactionState.Failed)
                        {
                            result.NewPaymentStatus = PaymentStatus.Voided;
                            await SaveOrderNoteAsync(order, $"PostFinance transaction {transactionId} is already {GetNormalizedTransactionState(transaction)}.", false, false);
                        }
                        else if (IsCompletedOrFulfilledState(transactionState))
                        {
                            result.AddError($"Unable to void PostFinance authorization {transactionId}. Transaction already completed.");
                        }
                        else
                        {
                            result.AddError($"Unable to void PostFinance authorization {transactionId}: {ex.Message} Last state: {transaction?.State ?? "Unknown"}.");
                        }
                    }

                    // After a conflict transactionVoid stays null, so this block only handles a
                    // normal void response, where a pending void is accepted as voided just like a
                    // successful one.
                    if (transactionVoid != null)
                    {
                        if (PostFinanceOperationState.IsSuccess(transactionVoid.State) ||
                            PostFinanceOperationState.IsPending(transactionVoid.State))
                        {
                            result.NewPaymentStatus = PaymentStatus.Voided;
                            await SaveOrderNoteAsync(order, $"PostFinance void request {transactionVoid.Id} for transaction {transactionId}: {transactionVoid.State}.", false, false);
                        }
                        else if (PostFinanceOperationState.IsFailed(transactionVoid.State))
                        {
                            var failureReason = transactionVoid.GetFailureText("Unknown failure.");
                            result.AddError($"PostFinance void request {transactionVoid.Id} for transaction {transactionId} failed: {(string.IsNullOrWhiteSpace(failureReason) ? string.Empty : $" Reason: {failureReason}")}.");
                        }
                        else
                        {
                            result.AddError($"PostFinance void request {transactionVoid.Id} for transaction {transactionId} returned unexpected state: {transactionVoid.State}.");
                        }
                    }
                }
                else if (transactionState == PostFinanceTransactionState.Voided ||
                         transactionState == PostFinanceTransactionState.Failed)
                {
                    result.NewPaymentStatus = PaymentStatus.Voided;
                    await SaveOrderNoteAsync(order, $"PostFinance transaction {transactionId} is already {GetNormalizedTransactionState(transaction)}.", false, false);
                }
                else if (IsCompletedOrFulfilledState(transactionState) || transactionState == PostFinanceTransactionState.Decline)
                {
                    result.AddError($"Unable to void PostFinance authorization {transactionId}. Transaction already completed.");
                }
                else
                {
                    // Any other state, such as Open or Unknown, cannot be voided.
                    result.AddError($"Unable to void PostFinance authorization {transactionId} in state {GetNormalizedTransactionState(transaction)}.");
                }

                // The transaction state is saved only after success, whether the void came from
                // the API or from an already voided or failed state.
                if (result.Success)
                {
                    await SaveTransactionStateAsync(transactionId, order, "[SR_C_002]");
                }
            }
            catch (PostFinanceException ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"Unable to mark failed authorization order {order.Id}: {ex.Message}");
                }

                result.AddError(ex.Message);
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"Unable to mark failed authorization order {order.Id}: {ex.Message}");
                }

                // For other exceptions the inner exception's message is used when there is one.
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
            finally
            {
                // Removing the flag on failure makes IsCaptureInProgressAsync report false again
                // for this order.
                if (!result.Success)
                {
                    await _staticCacheManager.RemoveAsync(key);
                }
            }

            return result;
        }

        public virtual async Task<IList<PostFinancePaymentMethodConfiguration>> GetPaymentMethodConfigurationsAsync(
            PostFinanceCheckoutSettings settings)
        {
            // Null entries and those without an id above zero are dropped, and the rest are sorted
            // by sort order, then by display name.
            return (await _apiClient.GetPaymentMethodConfigurationsAsync(settings))
                .Where(m => m != null && m.Id > 0)
                .OrderBy(m => m.SortOrder)
                .ThenBy(m => m.DisplayName)
                .ToList();
        }

        private static bool IsAlreadyCompletedState(string state)
        {
            return PostFinanceTransactionStatus.Is(state, "Completed");
        }

        public virtual async Task<(long WebhookUrlId, long TransactionListenerId, long RefundListenerId, IList<long> UnsignedEntities)>
            RegisterWebhookAsync(PostFinanceCheckoutSettings settings, int storeId)
        {
            var url = await GetWebhookUrlAsync(settings, storeId);
            var unsignedEntities = new List<long>();

            var webhookUrls = await _apiClient.GetWebhookUrlsAsync(settings);
            // An existing webhook URL is matched by its URL ignoring case; when several match, the
            // one with the lowest id is reused.
            var webhookUrl = webhookUrls
                .Where(u => string.Equals(u.Url, url, StringComparison.OrdinalIgnoreCase))
                .OrderBy(u => u.Id)
                .FirstOrDefault();

            if (webhookUrl == null)
            {
                // The new URL's name includes the store id and is cut to WebhookNameMaxLength; a
                // null response or an id of zero or below throws.
                webhookUrl = await _apiClient.CreateWebhookUrlAsync(new PostFinanceWebhookUrlCreate
                {
                    Name = PostFinanceAmountHelper.Truncate(
                        $"{PostFinanceCheckoutDefaults.WebhookUrlName} Store {storeId}",
                        PostFinanceCheckoutDefaults.WebhookNameMaxLength),
                    Url = url,
                    State = PostFinanceCheckoutDefaults.WebhookStateActive
                }, settings);

                if (webhookUrl == null || webhookUrl.Id <= 0)
                {
                    throw new PostFinanceException("PostFinance returned an invalid webhook URL id.", null);
                }

                await LogDebugAsync($"PostFinance webhook URL {webhookUrl.Id} created for {url}");
            }
            else
            {
                await LogDebugAsync($"PostFinance webhook URL {webhookUrl.Id} reused for {url}");
            }

            // The listener list is fetched once and shared by both EnsureWebhookListenerAsync
            // calls, which also get the same unsignedEntities list that is returned to the caller.
            var listeners = await _apiClient.GetWebhookListenersAsync(settings);

            var transactionListenerId = await EnsureWebhookListenerAsync(listeners, unsignedEntities, settings,
                PostFinanceCheckoutDefaults.TransactionEntityId,
                webhookUrl,
                PostFinanceCheckoutDefaults.WebhookListenerNameTransaction,
                PostFinanceCheckoutDefaults.TransactionListenerStates);

            var refundListenerId = await EnsureWebhookListenerAsync(listeners, unsignedEntities, settings,
                PostFinanceCheckoutDefaults.RefundEntityId,
                webhookUrl,
                PostFinanceCheckoutDefaults.WebhookListenerNameRefund,
                PostFinanceCheckoutDefaults.RefundListenerStates);

            return (webhookUrl.Id, transactionListenerId, refundListenerId, unsignedEntities);
        }
    }
}
