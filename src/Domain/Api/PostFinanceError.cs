/*
 * Holds the body of a failed REST call and turns it into one readable line. The errors member is
 * kept as a raw token. Errors flattens it into name/text pairs, or index/text pairs for an array,
 * and Describe joins the message, the code and those pairs.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Error body of a failed PostFinance REST call.
/// <para>The <c>errors</c> are deserialized into a free-form token and projected with <see cref="Errors"/>.</para>
/// </summary>
public class PostFinanceError
{
    [JsonProperty("date")]
    public string Date { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("errors")]
    public JToken ErrorsToken { get; set; }

    /// <summary>
    /// The per-field errors, whether they were reported as an object
    /// (<c>{ "transaction": "Value is too small." }</c>) or as an array, keyed by position.
    /// An empty dictionary when none were reported.
    /// </summary>
    [JsonIgnore]
    public IDictionary<string, string> Errors
    {
        get
        {
            var errors = new Dictionary<string, string>();

            if (ErrorsToken is JObject obj)
            {
                // String values are kept as they are; any other token, such as a nested object, is
                // written as compact JSON text.
                foreach (var property in obj.Properties())
                    errors[property.Name] = property.Value == null
                        ? ""
                        : property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
            }
            else if (ErrorsToken is JArray array)
            {
                // Array entries get the keys "0", "1" and so on, in order.
                var i = 0;

                foreach (var entry in array)
                    errors[(i++).ToString()] = entry.Type == JTokenType.String ? (string)entry : entry.ToString(Formatting.None);
            }

            return errors;
        }
    }

    /// <summary>Human-readable message.</summary>
    public string Describe()
    {
        // Example: Message "Invalid", Code "400" and errors { "transaction": "Value is too small."
        // } give "Invalid (400) transaction: Value is too small."; the final Trim removes the
        // leading space when Message is empty.
        var text = (Message ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(Code))
            text += " (" + Code.Trim() + ")";

        // Errors builds a new dictionary on each access, so it is read once into a local.
        var errors = Errors;

        if (errors.Any())
            text += " " + string.Join("; ", errors.Select(e => e.Key + ": " + e.Value));

        return text.Trim();
    }
}
