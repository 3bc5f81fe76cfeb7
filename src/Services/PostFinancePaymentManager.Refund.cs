/*
 * Refunds a paid order through the provider's refund API. RefundAsync takes the transaction id
 * from the order and holds the per-order lock. It also sets an in-progress cache entry, so a
 * second request for the same order is turned away while one is running. It fetches the
 * transaction, works out the refundable remainder in the transaction currency, converts and caps a
 * partial amount, and posts the refund. When the provider rejects a plain amount, it retries with
 * line item reductions. Only a successful or pending refund adds to the stored refunded total and
 * sets a new payment status; other outcomes come back as errors, and some are also written to an
 * order note.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    /// <summary>
    /// Provides the application's business logic for write operations that need to result in transaction states
    /// </summary>
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        #region Methods

        public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            var order = refundPaymentRequest.Order;
            var settings = await LoadSettingsAsync(order.StoreId);

            // Ids of zero or below mean the order has no provider transaction to refund.
            var transactionId = GetInt64Value(order.AuthorizationTransactionId);
            if (transactionId <= 0)
            {
                result.AddError(PostFinanceCheckoutDefaults.Localizable("NoTransaction"));
                return result;
            }

            // This is the same per-order lock RestoreAttemptAsync takes, so a refund never
            // overlaps a confirmation of the same order.
            using (await PostFinanceOrderLock.LockAsync(order.OrderGuid, 30000))
            {
                //prevents double refunds caused by admin button double-clicks: a second request for the same order while
                //one is still in flight is rejected
                var inProgressKey = new CacheKey(string.Format(PostFinanceCheckoutDefaults.RefundInProgressCacheKey, order.Id)) { CacheTime = 5 };
                // The factory returns false, so a missing cache entry reads as no refund in
                // progress.
                if (await _staticCacheManager.GetAsync(inProgressKey, () => false))
                {
                    result.AddError(PostFinanceCheckoutDefaults.Localizable("RefundInProgress"));
                    return result;
                }
                // The flag is set before any provider call, and the finally block removes it on
                // every path, early returns included.
                await _staticCacheManager.SetAsync(inProgressKey, true);
                try
                {
                    var transaction = await GetTransactionAsync(transactionId, order.StoreId);
                    if (transaction == null)
                    {
                        result.AddError(PostFinanceCheckoutDefaults.Localizable("TransactionNotFound", transactionId));
                        return result;
                    }

                    var state = ResolveState(transaction);
                    // Only completed or fulfilled transactions can be refunded; any other state is
                    // reported with its normalized name.
                    if (!IsCompletedOrFulfilledState(state))
                    {
                        result.AddError(PostFinanceCheckoutDefaults.Localizable("CannotRefund", transactionId, GetNormalizedTransactionState(transaction)));
                        return result;
                    }

                    // The transaction's own currency is used when it has one; otherwise the
                    // currency saved on the order by RecordCartChangedPaymentAsync is used.
                    var currencyCode = string.IsNullOrWhiteSpace(transaction.Currency)
                        ? await _genericAttributeService.GetAttributeAsync<string>(order, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute)
                        : transaction.Currency.Trim().ToUpperInvariant();
                    // The smallest unit of the currency serves as the tolerance for the partial
                    // refund checks below.
                    var unit = PostFinanceAmountHelper.SmallestUnit(currencyCode);
                    var rate = await GetOrderCurrencyRateAsync(order);

                    // Paid is the completed amount when it is above zero, otherwise the authorized
                    // amount. Refundable subtracts what the provider has already refunded, so
                    // 100.00 completed with 30.00 refunded leaves 70.00.
                    var paid = PostFinanceAmountHelper.Round(transaction.CompletedAmount > 0 ? transaction.CompletedAmount : transaction.AuthorizationAmount, currencyCode);
                    var refundedBefore = PostFinanceAmountHelper.Round(transaction.RefundedAmount, currencyCode);
                    var refundable = paid - refundedBefore;
                    // A remainder of zero or less means the transaction is fully refunded, and no
                    // request is sent.
                    if (refundable <= 0)
                    {
                        result.AddError(PostFinanceCheckoutDefaults.Localizable("Nothing", transactionId, FormatAmount(refundedBefore, currencyCode)));
                        return result;
                    }

                    decimal amount;
                    if (refundPaymentRequest.IsPartialRefund)
                    {
                        //the requested amount is in the store's primary currency; convert it into the transaction currency and
                        //round at once so the cap below is never skew against the transaction-currency `refundable`
                        var requested = PostFinanceAmountHelper.Round(refundPaymentRequest.AmountToRefund * rate, currencyCode);
                        // An amount that rounds to zero or below in the transaction currency is
                        // rejected here.
                        if (requested <= 0)
                        {
                            result.AddError(PostFinanceCheckoutDefaults.Localizable("AmountNonPositive"));
                            return result;
                        }
                        // Up to one smallest unit over the remainder is accepted and then clamped.
                        // With a unit of 0.01 and 70.00 refundable, a request for 70.01 refunds
                        // 70.00, while 70.02 is rejected.
                        if (requested > refundable + unit)
                        {
                            result.AddError(PostFinanceCheckoutDefaults.Localizable("AmountExceeds", FormatAmount(requested, currencyCode), FormatAmount(refundable, currencyCode)));
                            return result;
                        }
                        amount = Math.Min(requested, refundable);

                        //when this partial refund is meant to exhaust the order within reach, cover the whole remainder (a couple of
                        //minor units when the repriced total drifted) rather than leave a stray residual the admin cannot zero out
                        if (order.RefundedAmount + refundPaymentRequest.AmountToRefund >= order.OrderTotal && refundable - amount <= 2 * unit)
                        {
                            // For example, with a total of 100, 60 already refunded, a request for
                            // 40 at rate 1, and 40.02 refundable: the gap of 0.02 is within two
                            // units, so 40.02 is refunded.
                            amount = refundable;
                        }
                    }
                    else
                    {
                        // A full refund always takes the whole remaining amount in the transaction
                        // currency.
                        amount = refundable;
                    }

                    //every attempt gets a fresh random ExternalId suffix, kept within the 100-char limit
                    var refundSalt = Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant();
                    // The type is fixed to a merchant-initiated online refund. The merchant
                    // reference is the prefix plus the custom order number, cut to its maximum
                    // length, and the metadata ties the refund to the order guid, the order id and
                    // the plugin name with its release.
                    var request = new PostFinanceRefundCreate
                    {
                        Transaction = transactionId,
                        ExternalId = PostFinanceAmountHelper.SanitizeAscii($"{order.OrderGuid:N}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{refundSalt}", 100),
                        Type = "MERCHANT_INITIATED_ONLINE",
                        Amount = amount,
                        MerchantReference = PostFinanceAmountHelper.SanitizeAscii(PostFinanceCheckoutDefaults.MerchantReferencePrefix + order.CustomOrderNumber, PostFinanceCheckoutDefaults.MerchantReferenceMaxLength),
                        MetaData = new Dictionary<string, string>
                        {
                            [PostFinanceCheckoutDefaults.MetadataOrderGuid] = order.OrderGuid.ToString(),
                            [PostFinanceCheckoutDefaults.MetadataOrderId] = FormatInt64(order.Id),
                            [PostFinanceCheckoutDefaults.MetadataPlugin] = PluginLog.SystemName + "@" + PluginLog.ReleaseVersion
                        }
                    };

                    PostFinanceRefund refund;
                    try
                    {
                        // The first attempt sends only the amount. Any provider error other than
                        // the filtered 422 goes to the outer handlers.
                        refund = await _apiClient.CreateRefundAsync(request, settings);
                    }
                    catch (PostFinanceException exc) when (exc.Status == 422 && (exc.MentionsField("reductions") || exc.MentionsField("amount")))
                    {
                        //refunding a transaction that still has open line items without reductions is rejected
                        var reductions = BuildPartialLineItemReductions(transaction.LineItems, amount, currencyCode);
                        // When no reductions can be built for this amount, the refund stops and
                        // the provider's message is returned.
                        if (reductions == null)
                        {
                            result.AddError(PostFinanceCheckoutDefaults.Localizable("NoReductions", exc.Message, FormatAmount(amount, currencyCode)));
                            return result;
                        }

                        // This retry is logged even when debug info is off.
                        await LogDebugAsync($"Refund {order.Id}: {exc.Message}, retrying with reductions {string.Join(", ", reductions.Select(r => $"{r.LineItemUniqueId}/-{r.QuantityReduction}/-{r.UnitPriceReduction}"))}");

                        // The amount is cleared so the retry relies on the reductions alone, and a
                        // new ExternalId is built for it. A failure of the retry is not caught
                        // here and reaches the outer handlers.
                        request.Amount = null;
                        request.Reductions = reductions;
                        request.ExternalId = PostFinanceAmountHelper.SanitizeAscii($"{order.OrderGuid:N}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant()}", 100);
                        refund = await _apiClient.CreateRefundAsync(request, settings);
                    }

                    if (_showDebugInfo)
                    {
                        await LogDebugAsync($"Refund {order.Id}: transaction {transactionId} created #{refund?.Id} state {refund?.State}, amount {FormatAmount(amount, currencyCode)}, refunded now {FormatAmount(refundedBefore, currencyCode)}, paid {FormatAmount(paid, currencyCode)}, rate {rate}");
                    }

                    // A missing refund or a non-positive id counts as not created; an error is
                    // returned and an order note is saved.
                    if (refund == null || refund.Id <= 0)
                    {
                        result.AddError(PostFinanceCheckoutDefaults.Localizable("NotCreated", transactionId));
                        await SaveOrderNoteAsync(order, PostFinanceCheckoutDefaults.Localizable("NoteNotCreated", FormatAmount(amount, currencyCode), transactionId), true, false);
                        return result;
                    }

                    // A failed state returns the provider's failure text, or the localized
                    // fallback, as an error and as an order note.
                    if (PostFinanceOperationState.IsFailed(refund.State))
                    {
                        var failReason = refund.GetFailureText(PostFinanceCheckoutDefaults.Localizable("Rejected"));
                        var failure = PostFinanceCheckoutDefaults.Localizable("FailedNote", refund.Id) + (string.IsNullOrWhiteSpace(failReason) ? "" : PostFinanceCheckoutDefaults.Localizable("Reason", failReason)) + PostFinanceCheckoutDefaults.Localizable("RetryPartialHint");
                        result.AddError(failure);
                        await SaveOrderNoteAsync(order, failure + PostFinanceCheckoutDefaults.Localizable("FailedNoteAmount", FormatAmount(amount, currencyCode), transactionId), true, false);
                        return result;
                    }

                    if (!PostFinanceOperationState.IsSuccess(refund.State) && !PostFinanceOperationState.IsPending(refund.State))
                    {
                        //an unrecognised state means we cannot tell whether money moved: do not record it as refunded
                        var unknown = PostFinanceCheckoutDefaults.Localizable("UnexpectedState", refund.Id) + refund.State + PostFinanceCheckoutDefaults.Localizable("RetryPartialHint");
                        result.AddError(unknown);
                        await SaveOrderNoteAsync(order, unknown + PostFinanceCheckoutDefaults.Localizable("UnexpectedStateAmount", FormatAmount(amount, currencyCode), transactionId), true, false);
                        return result;
                    }

                    // The provider's rounded refund amount is preferred; when it reports zero or
                    // less, the requested amount is recorded instead.
                    var refundedAmount = refund.Amount > 0 ? PostFinanceAmountHelper.Round(refund.Amount, currencyCode) : amount;
                    var stored = await GetDecimalAttributeAsync(order, PostFinanceCheckoutDefaults.RefundedAmountAttribute);
                    var recordedBefore = stored.GetValueOrDefault();
                    // Adds this refund to the running total stored on the order; a missing
                    // attribute counts as 0.
                    await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.RefundedAmountAttribute, recordedBefore + refundedAmount);

                    // A partial request gives PartiallyRefunded unless the order's refunded amount
                    // plus this request equals the order total exactly. For example, a total of
                    // 100 with 60 refunded and a request of 40 gives Refunded. These are the
                    // order's store-currency figures, not the transaction-currency amounts.
                    result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
                    if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                    {
                        result.NewPaymentStatus = PaymentStatus.Refunded;
                    }

                    var note = PostFinanceCheckoutDefaults.Localizable("RefundCreated", refund.Id, transactionId, FormatAmount(refundedAmount, currencyCode), refund.State, FormatAmount(refundedBefore + refundedAmount, currencyCode), FormatAmount(paid, currencyCode));
                    // A pending refund gets an extra remark in the note, although its amount is
                    // already added to the refunded total.
                    if (PostFinanceOperationState.IsPending(refund.State))
                    {
                        note += PostFinanceCheckoutDefaults.Localizable("NotePending");
                    }
                    await SaveOrderNoteAsync(order, note, false, false);
                }
                catch (PostFinanceException exc)
                {
                    // A provider exception returns its message as the error.
                    if (_showDebugInfo)
                    {
                        await LogDebugAsync($"Refund {order.Id}: failed {exc.Message}");
                    }
                    result.AddError(exc.Message);
                }
                catch (Exception exc)
                {
                    if (_showDebugInfo)
                    {
                        await LogDebugAsync($"Refund {order.Id}: failed {exc.Message}");
                    }
                    // Any other exception returns its inner message when there is one, otherwise
                    // its own message.
                    result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
                }
                finally
                {
                    // Removing the flag frees the order for the next refund request, whether this
                    // one succeeded, returned early or threw.
                    await _staticCacheManager.RemoveAsync(inProgressKey);
                }
            }

            return result;
        }

        #endregion
    }
}
