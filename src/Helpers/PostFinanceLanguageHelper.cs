using System;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// Maps the storefront's current culture onto the language tag sent to PostFinance, so the hosted
/// Payment Page is localized to the shopper.
/// </summary>
public static class PostFinanceLanguageHelper
{
    /// <summary>
    /// Converts a .NET culture name (for example <c>de-DE</c>, <c>en</c>, <c>fr-CH</c>) to the BCP-47
    /// tag sent to PostFinance. Underscores (Mono-style names) are normalized to hyphens. Returns
    /// null for unset or too short input so the caller falls back to the base language.
    /// </summary>
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
            return null;

        // Normalize separator, trim.
        var normalized = languageCulture.Trim().Replace('_', '-');
        if (normalized.Length < 2)
            return null;

        // The full culture tag is forwarded as-is.
        return normalized;
    }
}
