using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// Canonical cart fingerprint for the PostFinance payment session. Any drift in the priced cart
/// (cart edit, coupon change, shipping choice, currency switch) yields a different value.
/// Pure function so it can be tested without nopCommerce.
/// </summary>
public static class PostFinanceCartFingerprint
{
    /// <param name="items">Cart lines; only the aspects that influence pricing are included.</param>
    public static string Compute(
        IEnumerable<(int ProductId, int Quantity, int AttributesHashCode, string ReservationKey, decimal UnitPriceAmount,
            DateTime? RentalStart, DateTime? RentalEnd)> items,
        string checkoutAttributesXml,
        string shippingOption,
        string pickupPoint,
        string discountCodes,
        string giftCardCodes,
        bool useRewardPoints,
        int billingAddressId,
        int shippingAddressId,
        decimal orderTotal,
        string currencyCode,
        int languageId)
    {
        var parts = new List<string>();
        foreach (var item in (items ?? Enumerable.Empty<(int ProductId, int Quantity, int AttributesHashCode, string ReservationKey, decimal UnitPriceAmount, DateTime? RentalStart, DateTime? RentalEnd)>()).OrderBy(i => i.ProductId))
        {
            // Unit price is part of the fingerprint so that a price change after the payment
            // intent was created (planned re-pricing, promotion expiry) forces a fresh intent
            // instead of settling at the stale amount.
            parts.Add(Field(
                "item", Id(item.ProductId), Id(item.Quantity), Id(item.AttributesHashCode), item.ReservationKey,
                Amount(item.UnitPriceAmount), Timestamp(item.RentalStart), Timestamp(item.RentalEnd)));
        }

        parts.Add(Field("attributes", checkoutAttributesXml));
        parts.Add(Field("shipping", shippingOption, pickupPoint));
        parts.Add(Field("discounts", discountCodes, giftCardCodes, useRewardPoints ? "rp1" : "rp0"));
        parts.Add(Field("addresses", Id(billingAddressId), Id(shippingAddressId)));
        parts.Add(Field("total", Amount(orderTotal), (currencyCode ?? "").Trim().ToUpperInvariant(), Id(languageId)));

        var canonical = string.Join("\u001e", parts);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    private static string Field(params string[] values)
    {
        // Strip separators so two distinct inputs can never concatenate to the same canonical string.
        return string.Join("\u001f", values.Select(v => (v ?? "").Replace("\u001e", "").Replace("\u001f", " ")));
    }

    private static string Id(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Amount(decimal value) =>
        Math.Round(value, 6, MidpointRounding.AwayFromZero).ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);

    private static string Timestamp(DateTime? value) => value?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}
