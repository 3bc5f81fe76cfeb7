/*
 * Models the notification PostFinance Checkout posts to a webhook listener, read with
 * Newtonsoft.Json, carrying the ids of the event, entity, listener and space.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents the payload PostFinance Checkout sends to a webhook listener subscribed to transaction events.
/// </summary>
public class PostFinanceWebhookPayload
{
    /// <summary>
    /// Ids are non-nullable longs, so an id missing from the body stays 0.
    /// </summary>
    [JsonProperty("eventId")]
    public long EventId { get; set; }

    [JsonProperty("entityId")]
    public long EntityId { get; set; }

    [JsonProperty("listenerEntityId")]
    public long ListenerEntityId { get; set; }

    [JsonProperty("listenerEntityTechnicalName")]
    public string ListenerEntityTechnicalName { get; set; }

    [JsonProperty("spaceId")]
    public long SpaceId { get; set; }

    [JsonProperty("webhookListenerId")]
    public long WebhookListenerId { get; set; }

    /// <summary>
    /// The timestamp is kept as the raw string and is not parsed into a date.
    /// </summary>
    [JsonProperty("timestamp")]
    public string Timestamp { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }
}
