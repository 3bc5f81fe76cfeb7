/*
 * Describes a refund request sent to the provider, the per-line-item reductions it can carry, and
 * the refund the provider reports back. The request leaves out amount, reductions, merchant
 * reference and metadata when they are null, so a caller picks a whole-amount or per-item refund
 * by setting only Amount or only Reductions. The reply keeps its transaction and failure reason as
 * raw tokens. TransactionId, TransactionCurrency and GetFailureText read these through
 * PostFinanceLocalizedText, and GetMetadata looks up metadata without throwing when the key or the
 * dictionary is missing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Request body of <c>refunds/create</c>.
/// <para>Either name a reduction per line item (quantity refunded and unit price refunded),
/// or give an amount for the whole transaction. <see cref="Amount"/> serializes only when
/// it is set, as it is mutually exclusive with the reductions.</para>
/// </summary>
public class PostFinanceRefundCreate
{
    [JsonProperty("transaction")]
    public long Transaction { get; set; }

    [JsonProperty("externalId")]
    public string ExternalId { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("amount", NullValueHandling = NullValueHandling.Ignore)]
    public decimal? Amount { get; set; }

    [JsonProperty("reductions", NullValueHandling = NullValueHandling.Ignore)]
    public List<PostFinanceLineItemReductionCreate> Reductions { get; set; }

    [JsonProperty("merchantReference", NullValueHandling = NullValueHandling.Ignore)]
    public string MerchantReference { get; set; }

    [JsonProperty("metaData", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, string> MetaData { get; set; }
}

public class PostFinanceLineItemReductionCreate
{
    [JsonProperty("lineItemUniqueId")]
    public string LineItemUniqueId { get; set; }

    /// <summary>
    /// Neither reduction is nullable and no null handling is set, so a reduction that changes only
    /// the quantity still carries a unit price reduction of 0.
    /// </summary>
    [JsonProperty("quantityReduction")]
    public decimal QuantityReduction { get; set; }

    [JsonProperty("unitPriceReduction")]
    public decimal UnitPriceReduction { get; set; }
}

/// <summary>
/// A refund as returned by the API.
/// </summary>
public class PostFinanceRefund
{
    [JsonProperty("id")]
    public long Id { get; set; }

    /// <summary>PENDING, SUCCESSFUL, FAILED.</summary>
    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    [JsonProperty("externalId")]
    public string ExternalId { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("merchantReference")]
    public string MerchantReference { get; set; }

    /// <summary>
    /// Null when the reply has no metadata; GetMetadata guards against that.
    /// </summary>
    [JsonProperty("metaData")]
    public Dictionary<string, string> MetaData { get; set; }

    [JsonProperty("failureReason")]
    public JToken FailureReason { get; set; }

    /// <summary>The transaction the refund belongs to; an expanded object or just its id.</summary>
    [JsonProperty("transaction")]
    public JToken Transaction { get; set; }

    [JsonProperty("processorReference")]
    public string ProcessorReference { get; set; }

    /// <summary>
    /// All three times pass through the converter, so they are UTC when present and null when
    /// missing or unreadable.
    /// </summary>
    [JsonProperty("createdOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? CreatedOn { get; set; }

    [JsonProperty("succeededOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? SucceededOn { get; set; }

    [JsonProperty("failedOn")]
    [JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? FailedOn { get; set; }

    /// <summary>
    /// The refunded transaction's id, whether the transaction was expanded into an object or sent as its id.
    /// </summary>
    public long TransactionId
    {
        // Reads the id whether Transaction came back as a number or as an expanded object.
        get { return PostFinanceLocalizedText.GetId(Transaction); }
    }

    /// <summary>
    /// The refunded transaction's currency (ISO 4217), or null if the transaction was not expanded.
    /// </summary>
    public string TransactionCurrency
    {
        // Only an expanded transaction object has a currency child to read, and null is passed as
        // the language.
        get { return PostFinanceLocalizedText.GetString(PostFinanceLocalizedText.GetChild(Transaction, "currency"), null); }
    }

    /// <summary>The metaData value, or null.</summary>
    public string GetMetadata(string key)
    {
        // A null dictionary, a null or empty key and an absent key all give null; TryGetValue
        // avoids the exception an indexer would throw.
        return MetaData != null && !string.IsNullOrEmpty(key) && MetaData.TryGetValue(key, out var value) ? value : null;
    }

    public string GetFailureText(string language)
    {
        return PostFinanceLocalizedText.GetFailureText(FailureReason, language);
    }
}
