/*
 * Returns the id of a PostFinance webhook listener for one entity id and webhook URL. It reuses a
 * matching active listener from the given list, or else creates an active, payload-signed one
 * through the API client with the given settings. Ids of reused unsigned listeners are added to
 * the caller's unsigned list.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Payments;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services {
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager {
        private async Task<long> EnsureWebhookListenerAsync(IList<PostFinanceWebhookListener> listeners, IList<long> unsigned, PostFinanceCheckoutSettings settings, long entityId, PostFinanceWebhookUrl webhookUrl, string name, string[] states) {
            // Signed listeners sort first, then the lowest id wins. Of unsigned 4 and signed 9, 9
            // is chosen; of signed 9 and signed 4, 4 is chosen. Null entries and ids of 0 or less
            // are skipped.
            var existing = listeners.Where(l => l != null && l.Id > 0 && l.Entity == entityId && l.UrlId == webhookUrl.Id && PostFinanceTransactionStatus.Is(l.State, PostFinanceCheckoutDefaults.WebhookStateActive))
                .OrderByDescending(l => l.EnablePayloadSignatureAndState).ThenBy(l => l.Id)
                .FirstOrDefault();
            if (existing != null) {
                if (!existing.EnablePayloadSignatureAndState) unsigned.Add(existing.Id);
                await LogDebugAsync($"Webhook listener {existing.Id} for transaction {entityId}: reused. Signed: {existing.EnablePayloadSignatureAndState}");
                return existing.Id;
            }
            var listener = await _apiClient.CreateWebhookListenerAsync(
                new PostFinanceWebhookListenerCreate {
                    Entity = entityId,
                    Url = webhookUrl.Id,
                    Name = PostFinanceAmountHelper.Truncate(name, PostFinanceCheckoutDefaults.WebhookNameMaxLength),
                    State = PostFinanceCheckoutDefaults.WebhookStateActive,
                    EntityStates = states.ToList(),
                    NotifyEveryChange = false,
                    EnablePayloadSignatureAndState = true
                },
                settings
            );
            // A null result or an id of 0 or less throws, so the method never returns such an id.
            if (listener is null || listener.Id <= 0) throw new PostFinanceException($"Webhook subscription for transaction {entityId} was not created.", null);
            await LogDebugAsync($"Webhook listener {listener.Id} for transaction {entityId}: created.");
            return listener.Id;
        }
    }
}
