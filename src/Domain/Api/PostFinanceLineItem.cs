/*
 * Describes a line item sent to or read from the provider, with its amounts, quantity, type and
 * taxes; PostFinanceTax gives one tax's rate and title.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

public class PostFinanceLineItem
{
    /// <summary>
    /// Values meant for Type; Type itself is a plain string, so nothing limits it to these.
    /// </summary>
    public const string TypeProduct = "PRODUCT";
    public const string TypeShipping = "SHIPPING";
    public const string TypeDiscount = "DISCOUNT";
    public const string TypeFee = "FEE";
    public const string TypeTip = "TIP";

    [JsonProperty("uniqueId")]
    public string UniqueId { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("quantity")]
    public decimal Quantity { get; set; }

    [JsonProperty("amountIncludingTax")]
    public decimal AmountIncludingTax { get; set; }

    [JsonProperty("amountExcludingTax")]
    public decimal AmountExcludingTax { get; set; }

    [JsonProperty("unitPriceIncludingTax")]
    public decimal UnitPriceIncludingTax { get; set; }

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("sku")]
    public string Sku { get; set; }

    /// <summary>
    /// Null when the reply has no taxes, so readers must check before iterating.
    /// </summary>
    [JsonProperty("taxes")]
    public List<PostFinanceTax> Taxes { get; set; }

    [JsonProperty("taxAmount")]
    public decimal TaxAmount { get; set; }

    [JsonProperty("discountIncludingTax")]
    public decimal DiscountIncludingTax { get; set; }

    /// <summary>
    /// Nullable, so an unknown value stays apart from an explicit false.
    /// </summary>
    [JsonProperty("shippingRequired")]
    public bool? ShippingRequired { get; set; }
}

public class PostFinanceTax
{
    [JsonProperty("rate")]
    public decimal Rate { get; set; }

    [JsonProperty("title")]
    public string Title { get; set; }
}
