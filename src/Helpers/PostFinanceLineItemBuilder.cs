using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// NopCommerce-free description of one cart row — a product line, a fee or a discount row.
/// These rows are handed to PostFinance so the shopper pays exactly what the storefront charges.
/// </summary>
public class PostFinanceLineSource
{
    /// <summary>Unique per shopping cart item, for example "item-42".</summary>
    public string UniqueId { get; set; }
    /// <summary>Display name shown on the payment page.</summary>
    public string Name { get; set; }
    /// <summary>Item count; 0 or negative is normalized to 1.</summary>
    public decimal Quantity { get; set; }
    /// <summary>Line total including tax.</summary>
    public decimal AmountInclTax { get; set; }
    /// <summary>Line item type; the product type is used when empty.</summary>
    public string Type { get; set; }
    /// <summary>SKU, product line only.</summary>
    public string Sku { get; set; }
    /// <summary>Drives the shippingRequired flag on the created line item.</summary>
    public bool? ShippingRequired { get; set; }
    /// <summary>Exclusive line total; with <see cref="AmountInclTax"/> used to derive the line's tax rate.</summary>
    public decimal AmountExclTax { get; set; }
}

/// <summary>
/// Maps the storefront cart onto <see cref="PostFinanceLineItemCreate"/> rows.
/// </summary>
/// <remarks>
/// Pure and nopCommerce-free so it can be unit tested. Per-line rounding can drift the line sum
/// away from the settlement total by a few cents; the difference is absorbed by a trailing
/// rounding line rather than by distorting item prices.
/// </remarks>
public static class PostFinanceLineItemBuilder
{
    /// <param name="sources">Cart rows in their final display order, discount rows included.</param>
    /// <param name="rate">
    /// Factor mapping storefront money onto the settlement currency; zero or negative is treated as 1.
    /// </param>
    /// <param name="amount">Authorization/refund amount in the settlement currency.</param>
    /// <param name="currencyCode">Settlement currency; fixes decimals, rounding and the smallest unit.</param>
    /// <param name="roundingName">Name of the trailing rounding line, for example "Rappenrundung".</param>
    public static List<PostFinanceLineItemCreate> Build(
        IEnumerable<PostFinanceLineSource> sources,
        decimal rate,
        decimal amount,
        string currencyCode,
        string roundingName)
    {
        if (rate <= 0) rate = 1;

        var lines = new List<PostFinanceLineItemCreate>();
        foreach (var source in sources ?? Enumerable.Empty<PostFinanceLineSource>())
        {
            if (source is null) continue;

            var line = Create(source, rate, currencyCode);
            // Zero-valued rows add nothing to the settlement and are skipped, fee rows excepted.
            if (line.AmountIncludingTax != 0 || string.Equals(line.Type, PostFinanceCheckoutDefaults.FeeLineType, StringComparison.Ordinal))
                lines.Add(line);
        }

        AppendRoundingLine(lines, amount, currencyCode, roundingName);
        return lines;
    }

    /// <summary>
    /// One line carrying the whole amount, for when the source lines cannot be mapped verbatim.
    /// </summary>
    public static List<PostFinanceLineItemCreate> BuildSingleLine(string name, decimal amount, string currencyCode) =>
        new()
        {
            new PostFinanceLineItemCreate
            {
                UniqueId = PostFinanceCheckoutDefaults.SingleLineUniqueId,
                Name = DisplayName(name, PostFinanceCheckoutDefaults.SingleLineUniqueId),
                Quantity = 1,
                AmountIncludingTax = PostFinanceAmountHelper.Round(amount, currencyCode),
                Type = PostFinanceCheckoutDefaults.ProductLineType
            }
        };

    static PostFinanceLineItemCreate Create(PostFinanceLineSource source, decimal rate, string currencyCode)
    {
        var line = new PostFinanceLineItemCreate
        {
            UniqueId = PostFinanceAmountHelper.Truncate(source.UniqueId, PostFinanceCheckoutDefaults.LineItemUniqueIdMaxLength),
            Name = DisplayName(source.Name, source.Type),
            Quantity = source.Quantity > 0 ? source.Quantity : 1,
            AmountIncludingTax = PostFinanceAmountHelper.Round(source.AmountInclTax * rate, currencyCode),
            Type = string.IsNullOrWhiteSpace(source.Type) ? PostFinanceCheckoutDefaults.ProductLineType : source.Type,
            Sku = string.IsNullOrWhiteSpace(source.Sku) ? null : PostFinanceAmountHelper.Truncate(source.Sku, PostFinanceCheckoutDefaults.SkuMaxLength),
            ShippingRequired = source.ShippingRequired
        };

        var taxRate = GetTaxRate(source.AmountInclTax, source.AmountExclTax);
        if (taxRate.HasValue)
        {
            line.Taxes = new List<PostFinanceTaxCreate>
            {
                new PostFinanceTaxCreate
                {
                    Rate = taxRate.Value,
                    Title = PostFinanceAmountHelper.Truncate("Tax " + taxRate.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%", PostFinanceCheckoutDefaults.TaxTitleMaxLength)
                }
            };
        }

        return line;
    }

    /// <summary>
    /// Tax percentage of a storefront line, or null for tax-free rows and rows whose inclusive and
    /// exclusive totals differ in sign. The ratio of the inclusive to the exclusive total is the
    /// VAT share of the line; the value is rounded to two decimals and must lie in (0, 100].
    /// </summary>
    public static decimal? GetTaxRate(decimal amountInclTax, decimal amountExclTax)
    {
        var inclusive = Math.Abs(amountInclTax);
        var exclusive = Math.Abs(amountExclTax);
        if (exclusive <= 0 || inclusive <= exclusive || Math.Sign(amountInclTax) != Math.Sign(amountExclTax))
            return null;
        var rate = Math.Round((inclusive / exclusive - 1m) * 100m, 2, MidpointRounding.AwayFromZero);
        return rate is > 0 and <= 100m ? rate : null;
    }

    /// <summary>Sum of the line amounts including tax.</summary>
    public static decimal Sum(IEnumerable<PostFinanceLineItemCreate> lines) =>
        (lines ?? Enumerable.Empty<PostFinanceLineItemCreate>()).Sum(l => l.AmountIncludingTax);

    /// <remarks>
    /// Uses the truncated name, else the truncated type, else a generic fallback name.
    /// </remarks>
    static string DisplayName(string name, string type)
    {
        var cleaned = PostFinanceAmountHelper.Truncate(name, PostFinanceCheckoutDefaults.LineItemNameMaxLength);
        if (string.IsNullOrWhiteSpace(cleaned))
            cleaned = PostFinanceAmountHelper.Truncate(type, PostFinanceCheckoutDefaults.LineItemNameMaxLength);
        if (!string.IsNullOrWhiteSpace(cleaned))
            return cleaned;
        return PostFinanceCheckoutDefaults.FallbackLineName;
    }

    /// <summary>
    /// Appends the trailing line that cancels the residual between the line sum and the amount,
    /// using the shop's cash-rounding name; a positive residual becomes a fee line, a negative one a
    /// discount line. Nothing is appended below one smallest unit.
    /// </summary>
    static void AppendRoundingLine(List<PostFinanceLineItemCreate> lines, decimal amount, string currencyCode, string roundingName)
    {
        var residual = PostFinanceAmountHelper.Round(PostFinanceAmountHelper.Round(amount, currencyCode) - Sum(lines), currencyCode);
        if (Math.Abs(residual) < PostFinanceAmountHelper.SmallestUnit(currencyCode))
            return;
        lines.Add(new PostFinanceLineItemCreate
        {
            UniqueId = PostFinanceCheckoutDefaults.RoundingLineUniqueId,
            Name = DisplayName(roundingName, PostFinanceCheckoutDefaults.FeeLineType),
            Quantity = 1,
            AmountIncludingTax = residual,
            Type = residual > 0 ? PostFinanceCheckoutDefaults.FeeLineType : PostFinanceCheckoutDefaults.DiscountLineType
        });
    }
}
