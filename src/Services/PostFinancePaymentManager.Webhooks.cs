/*
 * Resolves PostFinance webhook public keys through a cache and applies refund webhook
 * notifications to local orders. Refund handling loads the transaction, confirms that this plugin
 * created it for this store or a store with the same space, and finds the matching order. It then
 * either re-checks the whole transaction or records a failure note. Notes go through
 * SaveOrderNoteAsync, which also logs error notes.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager
{
    /// <summary>Gets a PostFinance webhook public key from the per-store cache.</summary>
    public virtual async Task<string> GetWebhookPublicKeyAsync(
        string keyId,
        PostFinanceCheckoutSettings settings,
        bool forceRefresh = false)
    {
        // Key ids that fail validation return null without reading the cache or calling the API.
        if (!PostFinanceWebhookSignatureHelper.IsValidKeyId(keyId))
            return null;

        // The key id is trimmed, so " k1" and "k1" share one cache entry.
        var cacheKey = new CacheKey(string.Format(
            PostFinanceCheckoutDefaults.PublicKeyCacheKey,
            keyId.Trim()))
        {
            CacheTime = PostFinanceCheckoutDefaults.PublicKeyCacheMinutes
        };

        // Removing the entry first makes the GetAsync below call the API again, even if a key was
        // still cached.
        if (forceRefresh)
            await _staticCacheManager.RemoveAsync(cacheKey);

        // On a cache miss the factory fetches the key from the API, and the result is stored under
        // the cache key.
        return await _staticCacheManager.GetAsync(
            cacheKey,
            async () => await _apiClient.GetWebhookPublicKeyAsync(keyId.Trim(), settings));
    }

    /// <summary>Processes a refund webhook notification.</summary>
    public virtual async Task HandleRefundWebhookAsync(PostFinanceRefund refund, int storeId)
    {
        // A null refund or a refund id of zero or less ends handling silently.
        if (refund is not { Id: > 0 })
            return;

        var transactionId = refund.TransactionId;
        if (transactionId <= 0)
            return;

        var transaction = await GetTransactionAsync(transactionId, storeId);
        if (transaction is null)
            return;

        var transactionStoreId = transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataStoreId);
        // The transaction must carry plugin metadata and a store id that parses as an integer.
        // Another store is accepted only when both stores share a SpaceId; for example, origin
        // store 2 and webhook store 1, both with space 5, are processed.
        if (string.IsNullOrWhiteSpace(transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataPlugin)) ||
            !int.TryParse(transactionStoreId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var originStoreId) ||
            (originStoreId != storeId && (await LoadSettingsAsync(originStoreId)).SpaceId != (await LoadSettingsAsync(storeId)).SpaceId))
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync(
                    $"PostFinance refund webhook ignored: transaction {transactionId} did not originate from this nopCommerce store/space. " +
                    $"webhookEntityId={refund.Id}, storeId={storeId}");
            }
            return;
        }

        var order = await GetNopOrderForTransactionAsync(transaction);
        if (order is null)
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync(
                    $"PostFinance refund webhook ignored: no local nopCommerce order found for transaction {transactionId}. " +
                    $"webhookEntityId={refund.Id}");
            }
            return;
        }

        if (_showDebugInfo)
        {
            await LogDebugAsync(
                $"PostFinance refund webhook: received webhookEntityId={refund.Id}, state={refund.State}, " +
                $"amount={refund.Amount}, transactionId={transactionId}, orderId={order.Id}, " +
                $"linkedToPostFinanceCustomer={!string.IsNullOrWhiteSpace(refund.GetMetadata(PostFinanceCheckoutDefaults.MetadataPlugin))}");
        }

        // A successful refund is not booked here; CheckTransactionAsync reconciles the whole
        // transaction with the order instead.
        if (PostFinanceOperationState.IsSuccess(refund.State))
        {
            await CheckTransactionAsync(transaction, order);
            return;
        }

        // Only failed refunds that carry plugin metadata get a note; every other state ends here.
        if (!PostFinanceOperationState.IsFailed(refund.State) ||
            string.IsNullOrWhiteSpace(refund.GetMetadata(PostFinanceCheckoutDefaults.MetadataPlugin)))
            return;

        var failureText = refund.GetFailureText(null);
        // The transaction currency is used when the refund has none, and the failure text is
        // appended in parentheses only when it is not blank.
        await SaveOrderNoteAsync(
            order,
            $"PostFinance refund #{refund.Id} failed: {FormatAmount(refund.Amount, refund.TransactionCurrency ?? transaction.Currency)}{(string.IsNullOrWhiteSpace(failureText) ? string.Empty : $" ({failureText})")}",
            error: true);
    }

    /// <summary>Inserts an order note and, for errors, logs the message.</summary>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // Error notes are written to the log before the order note is inserted.
        if (error)
            await _logger.ErrorAsync(note);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}
