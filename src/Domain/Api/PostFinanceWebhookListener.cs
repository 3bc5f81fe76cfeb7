using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents a webhook listener registered in PostFinance Checkout (<c>WebhookListener</c> entity).
/// </summary>
public class PostFinanceWebhookListener
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("entity")]
    public long Entity { get; set; }

    [JsonProperty("entityStates")]
    public List<string> EntityStates { get; set; }

    [JsonProperty("url")]
    public JToken Url { get; set; }

    [JsonProperty("notifyEveryChange")]
    public bool NotifyEveryChange { get; set; }

    [JsonProperty("enablePayloadSignatureAndState")]
    public bool EnablePayloadSignatureAndState { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    /// <summary>
    /// Gets the id of the webhook URL this listener is bound to.
    /// </summary>
    public long UrlId
    {
        get { return PostFinanceLocalizedText.GetId(Url); }
    }
}

/// <summary>
/// Represents a webhook listener to create (<c>WebhookListenerCreate</c> entity).
/// </summary>
public class PostFinanceWebhookListenerCreate
{
    [JsonProperty("entity")]
    public long Entity { get; set; }

    [JsonProperty("url")]
    public long Url { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("entityStates")]
    public List<string> EntityStates { get; set; }

    [JsonProperty("notifyEveryChange")]
    public bool NotifyEveryChange { get; set; }

    [JsonProperty("enablePayloadSignatureAndState")]
    public bool EnablePayloadSignatureAndState { get; set; }
}
