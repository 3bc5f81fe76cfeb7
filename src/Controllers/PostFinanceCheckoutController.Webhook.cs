/*
 * Receives PostFinance notification POSTs for one store. It rejects oversized bodies, buffers the
 * raw bytes and, when a signature header is present or the store demands one, verifies them
 * against the public key named in the header. It then parses the JSON payload and, depending on
 * the listener entity id, reloads the refund or transaction from the API and acts on it. For
 * transactions it looks up the matching nop order, or creates one when the transaction metadata
 * holds an order GUID and IsCreateModeTransaction accepts it, and then passes both to
 * CheckTransactionAsync.
 */
using System.Text;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

public partial class PostFinanceCheckoutController : BasePaymentController
{
    /// <summary>
    /// Receives PostFinance notifications (route WebhookRoute, ?storeId=N). The signature covers the
    /// exact raw body, so the body is read as bytes; only the entity ids are used, state is reloaded.
    /// </summary>
    [HttpPost, IgnoreAntiforgeryToken]
    public async Task<IActionResult> Webhook(int storeId)
    {
        // ContentLength is nullable, so with no Content-Length header the lifted comparison is
        // false and the request is not refused here.
        if (Request.ContentLength > WebhookMaxBodyBytes)
            return StatusCode(StatusCodes.Status413PayloadTooLarge);

        byte[] body;
        // The same byte array feeds both the signature check and the UTF-8 JSON decode below.
        using (var buffer = new MemoryStream())
        {
            await Request.Body.CopyToAsync(buffer);
            body = buffer.ToArray();
        }

        // An unknown storeId falls back to the current store, and the settings, keys and API calls
        // all come from that store.
        var store = await _storeService.GetStoreByIdAsync(storeId) ?? await _storeContext.GetCurrentStoreAsync();
        var settings = await _paymentManager.LoadSettingsAsync(store.Id);

        var header = Request.Headers[PostFinanceCheckoutDefaults.SignatureHeader].ToString();
        // An unsigned request is verified only when the store sets RequireSignedWebhooks;
        // otherwise it goes straight to parsing.
        if (!string.IsNullOrEmpty(header) || settings.RequireSignedWebhooks)
        {
            //a key id the API does not know is a bad signature, not a server error
            async Task<string> GetPublicKeyAsync(string id, bool forceRefresh)
            {
                try
                {
                    return await _paymentManager.GetWebhookPublicKeyAsync(id, settings, forceRefresh);
                }
                catch (PostFinanceException)
                {
                    return null;
                }
            }

            // The checks short-circuit in order: parse the header, accept the algorithm, verify
            // with the key fetched with forceRefresh false, and only if that verification fails,
            // fetch the key again with forceRefresh true and verify once more.
            if (!PostFinanceWebhookSignatureHelper.TryParseSignatureHeader(header, out var algorithm, out var keyId, out var signature) ||
                !PostFinanceWebhookSignatureHelper.IsSupportedAlgorithm(algorithm) ||
                (!PostFinanceWebhookSignatureHelper.Verify(body, signature, await GetPublicKeyAsync(keyId, false)) &&
                 !PostFinanceWebhookSignatureHelper.Verify(body, signature, await GetPublicKeyAsync(keyId, true))))
            {
                // Only the masked form of the header is written to the log.
                await _logger.WarningAsync($"PostFinance webhook refused for store {store.Id}: signature {PostFinanceWebhookSignatureHelper.MaskHeader(header)}");
                return Unauthorized();
            }
        }

        PostFinanceWebhookPayload payload;
        try
        {
            payload = JsonConvert.DeserializeObject<PostFinanceWebhookPayload>(Encoding.UTF8.GetString(body));
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a missing payload and answered with 400 rather than
            // 500.
            payload = null;
        }

        if (payload == null || payload.EntityId <= 0)
            return BadRequest();

        try
        {
            // Listener ids other than the refund and transaction ids fall through to 200 with no
            // action.
            if (payload.ListenerEntityId == PostFinanceCheckoutDefaults.RefundEntityId)
            {
                var refund = await _paymentManager.GetRefundAsync(payload.EntityId, store.Id);
                await _paymentManager.HandleRefundWebhookAsync(refund, store.Id);
            }
            else if (payload.ListenerEntityId == PostFinanceCheckoutDefaults.TransactionEntityId)
            {
                var transaction = await _paymentManager.GetTransactionAsync(payload.EntityId, store.Id);
                // A transaction the API does not return is acknowledged with 200 and nothing else
                // happens.
                if (transaction == null)
                    return Ok();

                var order = await _paymentManager.GetNopOrderForTransactionAsync(transaction);
                if (order == null &&
                    Guid.TryParse(transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataOrderGuid), out var orderGuid) &&
                    IsCreateModeTransaction(transaction, orderGuid))
                {
                    // If the customer GUID metadata is missing or malformed, TryParse leaves
                    // Guid.Empty, and the lookup result is passed on as it is.
                    Guid.TryParse(transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataCustomerGuid), out var customerGuid);
                    var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
                    var result = await _paymentManager.CreateOrderAsync(store, transaction, fromWebhook: true, differentCustomer: false, orderGuid, customer);
                    // A create result without an order leaves order null, so CheckTransactionAsync
                    // is skipped.
                    order = result.HasOrder ? result.Order : null;
                }

                if (order != null)
                    await _paymentManager.CheckTransactionAsync(transaction, order);
            }
        }
        catch (Exception exception)
        {
            // Any failure while handling the entity is logged with the entity, listener and store
            // ids and answered with 500.
            await _logger.ErrorAsync($"PostFinance webhook failed for entity {payload.EntityId}, listener {payload.ListenerEntityId}, store {store.Id}: {exception.Message}", exception);
            return StatusCode(StatusCodes.Status500InternalServerError);
        }

        return Ok();
    }
}
