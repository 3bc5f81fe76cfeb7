/*
 * Describes a payment method configuration from the provider and derives two names from it.
 * PaymentMethodName reads the name child of the raw payment method token. DisplayName prefers the
 * configuration's own trimmed name and otherwise falls back to the resolved title.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

public class PostFinancePaymentMethodConfiguration
{
    [JsonProperty("id")]
    public long Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("state")]
    public string State { get; set; }

    [JsonProperty("sortOrder")]
    public int SortOrder { get; set; }

    [JsonProperty("resolvedImageUrl")]
    public string ResolvedImageUrl { get; set; }

    [JsonProperty("resolvedTitle")]
    public JToken ResolvedTitle { get; set; }

    /// <summary>
    /// The payment method as PostFinance returned it (an expanded object, or just its id).
    /// </summary>
    [JsonProperty("paymentMethod")]
    public JToken PaymentMethod { get; set; }

    /// <summary>
    /// The underlying payment method's name (e.g. "Visa"), as opposed to the configuration's name
    /// which may be customized.
    /// </summary>
    public string PaymentMethodName
    {
        get
        {
            // GetChild picks the "name" member of the raw token, and null is passed as the
            // language to GetString.
            return PostFinanceLocalizedText.GetString(PostFinanceLocalizedText.GetChild(PaymentMethod, "name"), null);
        }
    }

    /// <summary>
    /// Display name for the storefront: the configured name, falling back to PostFinance's resolved title.
    /// </summary>
    public string DisplayName
    {
        // A whitespace-only Name counts as missing, so the resolved title is used instead.
        get { return string.IsNullOrWhiteSpace(Name) ? PostFinanceLocalizedText.GetString(ResolvedTitle, null) : Name.Trim(); }
    }
}
