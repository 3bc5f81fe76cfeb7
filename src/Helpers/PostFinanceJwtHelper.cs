using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// Builds the per-request JWT the PostFinance Checkout REST API expects as a bearer token. The
/// claims bind the token to the Application User Id, the current path/query and the HTTP method so a
/// captured token cannot be replayed against another request.
/// </summary>
public static class PostFinanceJwtHelper
{
    /// <summary>
    /// Produces the compact JWT with the claims
    /// <c>iss</c>, <c>iat</c>, <c>request-path</c> and
    /// <c>request-method</c> (upper-cased so an `httpMethod` in any case yields the same token).
    /// <paramref name="versionAsString"/> writes the header version as a string instead of a number.
    /// </summary>
    public static string CreateToken(
        long applicationUserId,
        string authenticationKeyBase64,
        string requestPathAndQuery,
        string httpMethod,
        DateTimeOffset now,
        bool versionAsString = false)
    {
        if (string.IsNullOrWhiteSpace(authenticationKeyBase64))
            throw new ArgumentNullException(nameof(authenticationKeyBase64));

        var header = new JObject
        {
            ["alg"] = "HS256",
            ["typ"] = "JWT",
            ["v"] = versionAsString ? (JToken)"1" : 1
        };

        var payload = new JObject
        {
            ["iss"] = applicationUserId.ToString(CultureInfo.InvariantCulture),
            ["iat"] = now.ToUnixTimeSeconds(),
            ["request-path"] = requestPathAndQuery ?? "",
            ["request-method"] = (httpMethod ?? "").ToUpperInvariant()
        };

        var signingInput = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None)))
                           + "."
                           + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None)));

        var decodedSecret = Convert.FromBase64String(authenticationKeyBase64.Trim());
        try
        {
            using var hmac = new HMACSHA256(decodedSecret);
            var signature = hmac.ComputeHash(Encoding.ASCII.GetBytes(signingInput));
            return signingInput + "." + Base64Url(signature);
        }
        finally
        {
            Array.Clear(decodedSecret, 0, decodedSecret.Length);
        }
    }

    /// <summary>URL-safe Base64 without padding, as required by the JWT compact serialization.</summary>
    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data ?? Array.Empty<byte>())
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// True when the value is non-empty and decodes to at least 16 bytes. A key that does not decode
    /// cannot sign anything.
    /// </summary>
    public static bool IsValidAuthenticationKey(string authenticationKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(authenticationKeyBase64)) return false;
        try
        {
            return Convert.FromBase64String(authenticationKeyBase64.Trim()).Length >= 16;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Masks the key for log output; never returns enough material to sign with.</summary>
    public static string MaskKey(string authenticationKey)
    {
        if (string.IsNullOrWhiteSpace(authenticationKey)) return "<empty>";
        var trimmed = authenticationKey.Trim();
        return trimmed.Length > 8 ? trimmed[..4] + "..." + trimmed[^2..] : "<redacted>";
    }
}
