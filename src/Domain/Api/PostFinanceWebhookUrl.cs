using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents a webhook URL registered in PostFinance Checkout (<c>WebhookUrl</c> entity).
/// </summary>
public class PostFinanceWebhookUrl
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }
}

/// <summary>
/// Represents a webhook URL to create (<c>WebhookUrlCreate</c> entity).
/// </summary>
public class PostFinanceWebhookUrlCreate
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("url")]
    public string Url { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }
}
