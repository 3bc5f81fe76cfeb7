/*
 * Describes the provider's replies to a capture and to a void of a transaction, read with
 * Newtonsoft.Json. The linked transaction and the failure reason stay as raw JToken values. The
 * success and failure times go through PostFinanceDateTimeConverter, so they arrive in UTC.
 * GetFailureText on each type passes the raw failure reason and a language code to
 * PostFinanceLocalizedText.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Result of a capture (transaction completion).
/// </summary>
public class PostFinanceTransactionCompletion
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    [JsonProperty("lastCompletion")]
    public bool? LastCompletion { get; set; }

    /// <summary>
    /// Left as a raw JToken, so this class imposes no fixed shape on the linked transaction.
    /// </summary>
    [JsonProperty("linkedTransaction")]
    public JToken LinkedTransaction { get; set; }

    [JsonProperty("mode")]
    public string Mode { get; set; }

    [JsonProperty("failureReason")]
    public JToken FailureReason { get; set; }

    [JsonProperty("externalId")]
    public string ExternalId { get; set; }

    /// <summary>
    /// A missing or unreadable time stays null, because the converter returns null for a nullable
    /// target.
    /// </summary>
    [JsonProperty("succeededOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? SucceededOn { get; set; }

    [JsonProperty("failedOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? FailedOn { get; set; }

    /// <summary>
    /// Failure text in the given language ("en-us").
    /// </summary>
    public string GetFailureText(string language)
    {
        // Captures, voids and refunds all pass through this same helper, so their failure texts
        // are resolved the same way.
        return PostFinanceLocalizedText.GetFailureText(FailureReason, language);
    }
}

/// <summary>
/// Result of a void (release of an authorized transaction).
/// </summary>
public class PostFinanceTransactionVoid
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("linkedTransaction")]
    public JToken LinkedTransaction { get; set; }

    [JsonProperty("mode")]
    public string Mode { get; set; }

    [JsonProperty("failureReason")]
    public JToken FailureReason { get; set; }

    [JsonProperty("succeededOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? SucceededOn { get; set; }

    [JsonProperty("failedOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? FailedOn { get; set; }

    public string GetFailureText(string language)
    {
        return PostFinanceLocalizedText.GetFailureText(FailureReason, language);
    }
}
