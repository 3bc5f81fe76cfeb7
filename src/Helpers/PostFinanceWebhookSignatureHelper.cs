using System;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// Verifier for the signature PostFinance attaches to notification deliveries in the
/// <c>signature</c> header:
/// <c>algorithm=SHA256withECDSA,keyId=&lt;spaceId&gt;,signature=&lt;base64 DER&gt;</c>.
/// </summary>
/// <remarks>
/// The signature is an ECDSA signature of the SHA-256 digest of the EXACT raw request body — verify
/// before parsing or normalising anything. The verification key is an SPKI/X.509-encoded Base64
/// ECDSA public key.
/// </remarks>
public static class PostFinanceWebhookSignatureHelper
{
    static readonly Regex keyIdPattern = new(PostFinanceCheckoutDefaults.KeyIdPattern, RegexOptions.Compiled);

    /// <summary>Splits the comma-separated header into its three named parts; all must be present.</summary>
    public static bool TryParseSignatureHeader(string header, out string algorithm, out string keyId, out string signature)
    {
        algorithm = null;
        keyId = null;
        signature = null;
        if (string.IsNullOrWhiteSpace(header)) return false;

        foreach (var part in header.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0) continue;
            var name = part[..separator].Trim();
            var value = part[(separator + 1)..].Trim();
            if (string.Equals(name, PostFinanceCheckoutDefaults.SignatureV2HeaderAlgorithmName, StringComparison.OrdinalIgnoreCase)) algorithm = value;
            else if (string.Equals(name, PostFinanceCheckoutDefaults.SignatureV2HeaderKeyIdName, StringComparison.OrdinalIgnoreCase)) keyId = value;
            else if (string.Equals(name, PostFinanceCheckoutDefaults.SignatureV2HeaderSignatureName, StringComparison.OrdinalIgnoreCase)) signature = value;
        }

        return !string.IsNullOrWhiteSpace(algorithm) && !string.IsNullOrWhiteSpace(keyId) && !string.IsNullOrWhiteSpace(signature);
    }

    /// <summary>keyId is a bounded string; validate before using it for any lookup.</summary>
    public static bool IsValidKeyId(string keyId) => !string.IsNullOrWhiteSpace(keyId) && keyIdPattern.IsMatch(keyId);

    public static bool IsSupportedAlgorithm(string algorithm) =>
        string.Equals(algorithm?.Trim(), PostFinanceCheckoutDefaults.SignatureAlgorithm, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Verifies the ECDSA signature of <paramref name="rawBody"/> against the Base64 SPKI public key.
    /// Returns false for any malformed input instead of throwing so an attacker-controlled header
    /// cannot turn a rejection into a 500.
    /// </summary>
    public static bool Verify(byte[] rawBody, string signatureBase64, string publicKeyBase64)
    {
        if (rawBody is null || string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyBase64))
            return false;

        try
        {
            using var ecdsa = ECDsa.Create();
            var decodedPublicKey = Convert.FromBase64String(publicKeyBase64.Trim());
            ecdsa.ImportSubjectPublicKeyInfo(decodedPublicKey, out _);
            return ecdsa.VerifyData(
                rawBody,
                Convert.FromBase64String(signatureBase64.Trim()),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Shows the keyId and just enough of the signature to distinguish two headers, for the log.</summary>
    public static string MaskHeader(string header)
    {
        if (string.IsNullOrWhiteSpace(header)) return "<absent>";
        if (!TryParseSignatureHeader(header, out var algorithm, out var keyId, out var signature))
            return header.Length > 40 ? header[..40] + "..." : header;
        return $"algorithm={algorithm} keyId={keyId} signature={(signature.Length > 12 ? signature[..12] + "..." : signature)}";
    }
}
