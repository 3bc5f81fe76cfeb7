/*
 * Models the body sent to create a PostFinance Checkout transaction, serialized with
 * Newtonsoft.Json. Every property is dropped from the JSON when null, so the request carries only
 * the fields a caller sets. Nested line items and addresses are written through their own JSON
 * attributes, so those classes decide how their own null fields are handled.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents the data required to create a PostFinance Checkout transaction
/// (<c>TransactionCreate</c> entity).
/// </summary>
public class PostFinanceTransactionCreate
{
    /// <summary>
    /// Only a null list is omitted; an empty list is still written as an empty array. Each item
    /// always writes uniqueId, name, quantity, amountIncludingTax and type, even when they are null
    /// or zero.
    /// </summary>
    [JsonProperty("lineItems", NullValueHandling = NullValueHandling.Ignore)]
    public List<PostFinanceLineItemCreate> LineItems { get; set; }

    [JsonProperty("currency", NullValueHandling = NullValueHandling.Ignore)]
    public string Currency { get; set; }

    [JsonProperty("language", NullValueHandling = NullValueHandling.Ignore)]
    public string Language { get; set; }

    [JsonProperty("merchantReference", NullValueHandling = NullValueHandling.Ignore)]
    public string MerchantReference { get; set; }

    [JsonProperty("invoiceMerchantReference", NullValueHandling = NullValueHandling.Ignore)]
    public string InvoiceMerchantReference { get; set; }

    [JsonProperty("customerId", NullValueHandling = NullValueHandling.Ignore)]
    public string CustomerId { get; set; }

    [JsonProperty("customerEmailAddress", NullValueHandling = NullValueHandling.Ignore)]
    public string CustomerEmailAddress { get; set; }

    /// <summary>
    /// Either address may be null and is then left out; when set, only its non-null fields appear
    /// inside the nested object.
    /// </summary>
    [JsonProperty("billingAddress", NullValueHandling = NullValueHandling.Ignore)]
    public PostFinanceAddressCreate BillingAddress { get; set; }

    [JsonProperty("shippingAddress", NullValueHandling = NullValueHandling.Ignore)]
    public PostFinanceAddressCreate ShippingAddress { get; set; }

    [JsonProperty("successUrl", NullValueHandling = NullValueHandling.Ignore)]
    public string SuccessUrl { get; set; }

    [JsonProperty("failedUrl", NullValueHandling = NullValueHandling.Ignore)]
    public string FailedUrl { get; set; }

    [JsonProperty("completionBehavior", NullValueHandling = NullValueHandling.Ignore)]
    public string CompletionBehavior { get; set; }

    [JsonProperty("metaData", NullValueHandling = NullValueHandling.Ignore)]
    public Dictionary<string, string> MetaData { get; set; }

    [JsonProperty("shippingMethod", NullValueHandling = NullValueHandling.Ignore)]
    public string ShippingMethod { get; set; }

    /// <summary>
    /// Ids are written as JSON numbers; a null list drops the field, while an empty list sends an
    /// empty array.
    /// </summary>
    [JsonProperty("allowedPaymentMethodConfigurations", NullValueHandling = NullValueHandling.Ignore)]
    public List<long> AllowedPaymentMethodConfigurations { get; set; }

    /// <summary>
    /// These flags are nullable so that three cases stay distinct: null leaves the field out, while
    /// true and false are both sent explicitly.
    /// </summary>
    [JsonProperty("chargeRetryEnabled", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ChargeRetryEnabled { get; set; }

    [JsonProperty("autoConfirmationEnabled", NullValueHandling = NullValueHandling.Ignore)]
    public bool? AutoConfirmationEnabled { get; set; }

    [JsonProperty("emailsDisabled", NullValueHandling = NullValueHandling.Ignore)]
    public bool? EmailsDisabled { get; set; }

    [JsonProperty("environmentSelectionStrategy", NullValueHandling = NullValueHandling.Ignore)]
    public string EnvironmentSelectionStrategy { get; set; }

    [JsonProperty("customersPresence", NullValueHandling = NullValueHandling.Ignore)]
    public string CustomersPresence { get; set; }
}
