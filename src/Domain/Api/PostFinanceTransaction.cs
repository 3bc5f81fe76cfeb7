using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents a PostFinance Checkout transaction as returned by the Transaction endpoints.
/// </summary>
public class PostFinanceTransaction
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("version")]
    public int Version { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("authorizationAmount")]
    public decimal AuthorizationAmount { get; set; }

    [JsonProperty("completedAmount")]
    public decimal CompletedAmount { get; set; }

    [JsonProperty("refundedAmount")]
    public decimal RefundedAmount { get; set; }

    [JsonProperty("totalSettledAmount")]
    public decimal TotalSettledAmount { get; set; }

    [JsonProperty("merchantReference")]
    public string MerchantReference { get; set; }

    [JsonProperty("metaData")]
    public Dictionary<string, string> MetaData { get; set; }

    [JsonProperty("customerId")]
    public string CustomerId { get; set; }

    [JsonProperty("customerEmailAddress")]
    public string CustomerEmailAddress { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }

    [JsonProperty("completionBehavior")]
    public string CompletionBehavior { get; set; }

    [JsonProperty("userFailureMessage")]
    public string UserFailureMessage { get; set; }

    [JsonProperty("paymentConnectorConfiguration")]
    public JToken PaymentConnectorConfiguration { get; set; }

    [JsonProperty("lineItems")]
    public List<PostFinanceLineItem> LineItems { get; set; }

    [JsonProperty("token")]
    public JToken Token { get; set; }

    [JsonProperty("group")]
    public JToken Group { get; set; }

    [JsonProperty("parent")]
    public JToken Parent { get; set; }

    [JsonProperty("terminal")]
    public JToken Terminal { get; set; }

    [JsonProperty("createdOn"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? CreatedOn { get; set; }

    [JsonProperty("authorizedOn"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? AuthorizedOn { get; set; }

    [JsonProperty("completedOn"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? CompletedOn { get; set; }

    [JsonProperty("failedOn"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? FailedOn { get; set; }

    [JsonProperty("authorizationTimeoutOn"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? AuthorizationTimeoutOn { get; set; }

    [JsonProperty("completionTimeoutOn"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? CompletionTimeoutOn { get; set; }

    [JsonProperty("endOfLife"), JsonConverter(typeof(PostFinanceDateTimeConverter))]
    public DateTime? EndOfLife { get; set; }

    [JsonProperty("failureReason")]
    public JToken FailureReason { get; set; }

    [JsonProperty("successUrl")]
    public string SuccessUrl { get; set; }

    [JsonProperty("failedUrl")]
    public string FailedUrl { get; set; }

    [JsonProperty("environment")]
    public string Environment { get; set; }

    [JsonProperty("authorizationEnvironment")]
    public string AuthorizationEnvironment { get; set; }

    /// <summary>
    /// Gets the metadata value stored under the specified key, or null when the key is not present.
    /// </summary>
    public string GetMetadata(string key)
    {
        if (MetaData == null || string.IsNullOrEmpty(key))
            return null;

        return MetaData.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// Gets the name of the PostFinance Checkout payment connector configuration that processed the order.
    /// </summary>
    public string GetConnectorName()
    {
        return PostFinanceLocalizedText.GetString(PostFinanceLocalizedText.GetChild(PaymentConnectorConfiguration, "name"));
    }

    /// <summary>
    /// Gets the name of the PostFinance Checkout payment method (such as a credit card brand):
    /// the configured name, otherwise the custom title, otherwise the payment method entity name.
    /// </summary>
    public string GetPaymentMethodName()
    {
        var paymentMethodConfiguration = PostFinanceLocalizedText.GetChild(PaymentConnectorConfiguration, "paymentMethodConfiguration");

        var name = PostFinanceLocalizedText.GetString(PostFinanceLocalizedText.GetChild(paymentMethodConfiguration, "name"));
        if (!string.IsNullOrWhiteSpace(name))
            return name;

        name = PostFinanceLocalizedText.GetString(PostFinanceLocalizedText.GetChild(paymentMethodConfiguration, "resolvedTitle"));
        if (!string.IsNullOrWhiteSpace(name))
            return name;

        var paymentMethod = PostFinanceLocalizedText.GetChild(paymentMethodConfiguration, "paymentMethod");

        return PostFinanceLocalizedText.GetString(PostFinanceLocalizedText.GetChild(paymentMethod, "name"));
    }

    /// <summary>
    /// Gets the customer-facing failure message from the transaction's failure reason,
    /// falling back to the plain <see cref="UserFailureMessage"/>.
    /// </summary>
    public string GetFailureText(string language)
    {
        var failureText = PostFinanceLocalizedText.GetFailureText(FailureReason, language);

        return !string.IsNullOrWhiteSpace(failureText) ? failureText : UserFailureMessage?.Trim();
    }

    /// <summary>
    /// Gets the authorization amount formatted with the transaction currency.
    /// </summary>
    public override string ToString()
    {
        return MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers.PostFinanceAmountHelper.Format(AuthorizationAmount, Currency);
    }
}
