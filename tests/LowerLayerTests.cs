/*
 * Calls the plugin's helper classes directly, with no host or HTTP in between. Covers JWT signing
 * of API requests, webhook signature checks, currency-aware rounding, line-item building, the
 * pending checkout's attempt history and date parsing. Each test builds its own inputs, including
 * fresh keys, so none shares state with another.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.PostFinanceCheckout;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Newtonsoft.Json.Linq;

namespace PostFinanceCheckout.Tests;

/// <summary>The rules the jobs rest on in the plugin's lower layer, through its own classes.</summary>
public class LowerLayerTests
{
    /// <summary>
    /// Decodes one base64url JWT segment to JSON. URL-safe characters are mapped back and the
    /// length is padded to a multiple of four; a 22-character segment, for example, gets (4 - 22 %
    /// 4) % 4 = 2 '=' signs.
    /// </summary>
    static JObject Segment(string part)
    {
        var text = part.Replace('-', '+').Replace('_', '/');
        text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
        return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(text)));
    }

    [Fact]
    public void Jwt_token_binds_user_path_and_method_and_is_signed_with_the_decoded_key()
    {
        var key = new byte[32];
        RandomNumberGenerator.Fill(key);
        // A fixed instant lets the iat claim be compared exactly.
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

        // The method is passed in lowercase, and the payload below must carry it in uppercase.
        var token = PostFinanceJwtHelper.CreateToken(2001, Convert.ToBase64String(key), "/api/transaction/read?id=5", "get", now);

        var parts = token.Split('.');
        Assert.Equal(3, parts.Length);
        Assert.Equal("HS256", (string)Segment(parts[0])["alg"]);
        var payload = Segment(parts[1]);
        Assert.Equal("2001", (string)payload["iss"]);
        Assert.Equal(1_800_000_000L, (long)payload["iat"]);
        Assert.Equal("/api/transaction/read?id=5", (string)payload["request-path"]);
        Assert.Equal("GET", (string)payload["request-method"]);
        using var hmac = new HMACSHA256(key);
        // Recomputes HMAC-SHA256 over "header.payload" with the raw key bytes, not their base64
        // text, so a match shows that the helper decodes the key before signing.
        var expected = PostFinanceJwtHelper.Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        Assert.Equal(expected, parts[2]);

        // Changing only the request path changes the token, so a token cannot be replayed for
        // another path.
        Assert.NotEqual(token, PostFinanceJwtHelper.CreateToken(2001, Convert.ToBase64String(key), "/api/transaction/read?id=6", "GET", now));
        Assert.True(PostFinanceJwtHelper.IsValidAuthenticationKey(Convert.ToBase64String(key)));
        Assert.False(PostFinanceJwtHelper.IsValidAuthenticationKey("not base64 at all!"));
        // Four bytes are valid base64 yet still refused, so the key's decoded length is checked
        // too.
        Assert.False(PostFinanceJwtHelper.IsValidAuthenticationKey(Convert.ToBase64String(new byte[4])));
    }

    [Fact]
    public void Webhook_signature_verifies_the_exact_body_and_refuses_a_tampered_one()
    {
        // Fresh P-256 key pair; the public half is passed as base64 SubjectPublicKeyInfo, the form
        // Verify takes.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        var body = Encoding.UTF8.GetBytes("{\"entityId\":42,\"listenerEntityId\":1472041829003}");
        // Signs in the DER sequence format, which Verify must accept as given.
        var signature = Convert.ToBase64String(ecdsa.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var header = $"algorithm=SHA256withECDSA, keyId=1001, signature={signature}";

        Assert.True(PostFinanceWebhookSignatureHelper.TryParseSignatureHeader(header, out var algorithm, out var keyId, out var parsed));
        Assert.True(PostFinanceWebhookSignatureHelper.IsSupportedAlgorithm(algorithm));
        Assert.True(PostFinanceWebhookSignatureHelper.IsValidKeyId(keyId));
        Assert.True(PostFinanceWebhookSignatureHelper.Verify(body, parsed, publicKey));

        // Changing one digit of the entity id must break the signature.
        var tampered = Encoding.UTF8.GetBytes("{\"entityId\":43,\"listenerEntityId\":1472041829003}");
        Assert.False(PostFinanceWebhookSignatureHelper.Verify(tampered, parsed, publicKey));
        Assert.False(PostFinanceWebhookSignatureHelper.Verify(body, "not-base64", publicKey));
        // A header without a signature part does not parse.
        Assert.False(PostFinanceWebhookSignatureHelper.TryParseSignatureHeader("algorithm=SHA256withECDSA, keyId=1001", out _, out _, out _));
        // A key id shaped like a path is refused.
        Assert.False(PostFinanceWebhookSignatureHelper.IsValidKeyId("../key"));
    }

    [Fact]
    public void Amounts_round_and_format_by_the_currency_decimals()
    {
        // Midpoints round away from zero: 10.125 CHF gives 10.13 and -10.125 gives -10.13. The
        // currency code is matched case-insensitively.
        Assert.Equal(10.13m, PostFinanceAmountHelper.Round(10.125m, "CHF"));
        Assert.Equal(-10.13m, PostFinanceAmountHelper.Round(-10.125m, "chf"));
        // JPY has no decimals, so 1234.5 becomes 1235. KWD has three, so 1.2345 becomes 1.235.
        Assert.Equal(1235m, PostFinanceAmountHelper.Round(1234.5m, "JPY"));
        Assert.Equal(1.235m, PostFinanceAmountHelper.Round(1.2345m, "KWD"));
        // RoundDown cuts off instead: 10.129 gives 10.12.
        Assert.Equal(10.12m, PostFinanceAmountHelper.RoundDown(10.129m, "CHF"));
        Assert.Equal("10.50 CHF", PostFinanceAmountHelper.Format(10.5m, "chf"));
        Assert.Equal("1235 JPY", PostFinanceAmountHelper.Format(1234.5m, "JPY"));
        // Amounts are compared after rounding, so 10.004 equals 10.00 while 10.01 does not.
        Assert.True(PostFinanceAmountHelper.AreEqual(10.004m, 10m, "CHF"));
        Assert.False(PostFinanceAmountHelper.AreEqual(10.01m, 10m, "CHF"));
        // Characters outside ASCII come out as '?'.
        Assert.Equal("Caf? ok", PostFinanceAmountHelper.SanitizeAscii("Café ok", 50));
    }

    [Fact]
    public void Line_items_carry_tax_rates_skip_zero_rows_and_end_with_a_rounding_line()
    {
        var sources = new[]
        {
            new PostFinanceLineSource { UniqueId = "product-1", Name = "Shirt", Quantity = 2, AmountInclTax = 21.54m, AmountExclTax = 20m, Type = PostFinanceLineItem.TypeProduct },
            new PostFinanceLineSource { UniqueId = "free", Name = "Sticker", Quantity = 1, AmountInclTax = 0m, AmountExclTax = 0m, Type = PostFinanceLineItem.TypeProduct }
        };

        // The shirt's rate comes from (21.54 - 20) / 20 = 7.7%. The zero sticker row is dropped.
        // The 0.01 left between 21.55 and 21.54 becomes a fee line.
        var lines = PostFinanceLineItemBuilder.Build(sources, 1m, 21.55m, "CHF", "Rounding");

        Assert.Equal(2, lines.Count);
        Assert.Equal(7.7m, lines[0].Taxes.Single().Rate);
        Assert.Equal(PostFinanceCheckoutDefaults.RoundingLineUniqueId, lines[1].UniqueId);
        Assert.Equal(0.01m, lines[1].AmountIncludingTax);
        Assert.Equal(PostFinanceLineItem.TypeFee, lines[1].Type);
        Assert.Equal(21.55m, PostFinanceLineItemBuilder.Sum(lines));

        // At rate 0.5 the shirt becomes 10.77, so reaching 10 takes a -0.77 line, typed as a
        // discount.
        var converted = PostFinanceLineItemBuilder.Build(sources, 0.5m, 10m, "CHF", "Rounding");
        Assert.Equal(PostFinanceLineItem.TypeDiscount, converted.Last().Type);
        Assert.Equal(10m, PostFinanceLineItemBuilder.Sum(converted));

        // 12.345 rounds to 12.35 for a single line, and no rounding line is added.
        var single = PostFinanceLineItemBuilder.BuildSingleLine("Order 7", 12.345m, "CHF").Single();
        Assert.Equal(12.35m, single.AmountIncludingTax);
        Assert.NotEqual(PostFinanceCheckoutDefaults.RoundingLineUniqueId, single.UniqueId);
    }

    [Fact]
    public void Pending_checkout_keeps_a_capped_history_of_replaced_attempts()
    {
        var pending = new PostFinancePendingCheckout { TransactionId = 7, Amount = 12.5m, Currency = "chf", Rate = 1m };

        // Pushing moves the current attempt into history as id|amount|currency|rate, with the
        // currency uppercased, and clears TransactionId.
        pending.PushCurrentAttempt();
        Assert.Equal(0, pending.TransactionId);
        Assert.Equal("7|12.5|CHF|1", pending.PreviousAttempts);

        pending.TransactionId = 8;
        Assert.True(pending.References(7));
        Assert.True(pending.References(8));
        // Id 0 is never a reference, even after the current id has been cleared.
        Assert.False(pending.References(0));
        Assert.Equal(12.5m, pending.FindAttempt(7)?.Amount);

        // Pushes ids 8 to 18 while 19 becomes current. History is kept newest first and capped, so
        // 18 leads and 7 has dropped out.
        for (var id = 9; id < 20; id++)
        {
            pending.PushCurrentAttempt();
            pending.TransactionId = id;
        }
        var history = pending.ParsePreviousAttempts();
        Assert.Equal(PostFinanceCheckoutDefaults.PreviousTransactionsMax, history.Count);
        Assert.Equal(18, history[0].TransactionId);
        Assert.False(pending.References(7));

        // Unparseable, negative and empty entries are skipped, and only the first entry for id 5
        // is kept, which has no amount. The "eur" currency is uppercased, and a rate of 0 comes
        // back as null.
        var parsed = PostFinancePendingCheckout.ParseAttempts("5;x|1;5|2|EUR;-3;;6|1.5|eur|0");
        Assert.Equal(new long[] { 5, 6 }, parsed.Select(a => a.TransactionId));
        Assert.Null(parsed[0].Amount);
        Assert.Equal("EUR", parsed[1].Currency);
        Assert.Null(parsed[1].Rate);

        var other = new PostFinancePendingCheckout { TransactionId = 7, PreviousAttempts = "5;3" };
        // Lists the current id and the history except the given one: 7, then 3.
        Assert.Equal("7;3", other.OtherAttempts(5));
    }

    [Fact]
    public void Dates_parse_to_utc_with_or_without_an_offset()
    {
        // The +0130 offset is subtracted: 11:30 local time is 10:00 UTC.
        Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), PostFinanceDateTimeConverter.Parse("2026-03-01T11:30:00.000+0130"));
        Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), PostFinanceDateTimeConverter.Parse("2026-03-01T10:00:00.000Z"));
        // A time without a zone is taken as UTC and is not shifted.
        var unzoned = PostFinanceDateTimeConverter.Parse("2026-03-01T10:00:00");
        Assert.Equal(DateTimeKind.Utc, unzoned?.Kind);
        Assert.Equal(10, unzoned?.Hour);
        // Unparseable or blank text gives null rather than an exception.
        Assert.Null(PostFinanceDateTimeConverter.Parse("yesterday"));
        Assert.Null(PostFinanceDateTimeConverter.Parse(" "));
    }
}
