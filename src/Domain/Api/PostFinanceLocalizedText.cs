using System.Globalization;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Helpers for navigating the dynamic JSON structures used by the PostFinance Checkout API.
/// </summary>
public static class PostFinanceLocalizedText
{
    /// <summary>
    /// Gets a child token by property name, returning null when the token is not an object or the property is missing.
    /// </summary>
    public static JToken GetChild(JToken token, string name)
    {
        return token is JObject obj && obj.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out var child) ? child : null;
    }

    /// <summary>
    /// Gets a numeric identifier from an integer, a numeric string or an entity reference object.
    /// </summary>
    public static long GetId(JToken token)
    {
        switch (token)
        {
            case null:
            case { Type: JTokenType.Null }:
                return 0;
            case { Type: JTokenType.Integer or JTokenType.String }:
                return long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
            default:
                return GetId(GetChild(token, "id"));
        }
    }

    /// <summary>
    /// Gets a human-readable string from a token.
    /// </summary>
    /// <remarks>
    /// String tokens are returned directly. Objects are treated as localized maps
    /// (a language code mapped to a translation), preferring a localized value over the
    /// connector default ("en-US") key. Null tokens return null.
    /// </remarks>
    public static string GetString(JToken token, string language = null)
    {
        switch (token)
        {
            case null:
            case { Type: JTokenType.Null }:
                return null;
            case { Type: JTokenType.String }:
                return token.ToString().Trim();
            case JObject { HasValues: true } obj:
                {
                    var entries = obj.Properties().Where(p => p.Value is { Type: JTokenType.String } && !string.IsNullOrWhiteSpace(p.Value.ToString())).ToList();
                    if (!entries.Any()) return null;

                    JProperty property = null;

                    if (!string.IsNullOrWhiteSpace(language))
                    {
                        var lang = language.Trim().Replace('_', '-');
                        property = entries.FirstOrDefault(p => string.Equals(p.Name, lang, StringComparison.OrdinalIgnoreCase));

                        if (property == null && lang.Length >= 2)
                            property = entries.FirstOrDefault(p => p.Name.StartsWith(lang[..2], StringComparison.OrdinalIgnoreCase));
                    }

                    property ??= entries.FirstOrDefault(p => string.Equals(p.Name, "en-US", StringComparison.OrdinalIgnoreCase)) ??
                                 entries.FirstOrDefault(p => p.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase)) ??
                                 entries.First();

                    return property.Value.ToString().Trim();
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Gets the most descriptive failure message from a transaction's failure reason.
    /// </summary>
    public static string GetFailureText(JToken failureReason, string language)
    {
        var message = GetString(GetChild(failureReason, "description"), language);

        if (string.IsNullOrWhiteSpace(message))
            message = GetString(GetChild(failureReason, "internalMessage"), language);

        return message;
    }

    /// <summary>
    /// Describes a transaction's failure reason for diagnostic logging.
    /// </summary>
    public static string DescribeFailureReason(JToken failureReason)
    {
        if (failureReason is null or { Type: JTokenType.Null })
            return null;

        var id = GetId(failureReason);
        var internalMessage = GetString(GetChild(failureReason, "internalMessage"));
        var description = GetString(GetChild(failureReason, "description"), language: "en-US");
        var text = string.Join(" - ", new[] { internalMessage, description }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (id > 0)
            text = !string.IsNullOrWhiteSpace(text) ? $"{text} (code {id})" : $"PostFinance code {id}";

        return !string.IsNullOrWhiteSpace(text) ? text : null;
    }
}
