using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Represents a single line item of a transaction or invoice (<c>LineItemCreate</c> entity).
/// </summary>
public class PostFinanceLineItemCreate
{
    [JsonProperty("uniqueId")]
    public string UniqueId { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("quantity")]
    public decimal Quantity { get; set; }

    [JsonProperty("amountIncludingTax")]
    public decimal AmountIncludingTax { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
    public string Sku { get; set; }

    [JsonProperty("taxes", NullValueHandling = NullValueHandling.Ignore)]
    public List<PostFinanceTaxCreate> Taxes { get; set; }

    [JsonProperty("shippingRequired", NullValueHandling = NullValueHandling.Ignore)]
    public bool? ShippingRequired { get; set; }
}

/// <summary>
/// Represents a tax rate attached to a line item (<c>TaxCreate</c> entity).
/// </summary>
public class PostFinanceTaxCreate
{
    [JsonProperty("rate")]
    public decimal Rate { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }
}
