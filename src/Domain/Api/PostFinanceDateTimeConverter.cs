/*
 * Converts the provider's date strings into UTC DateTime values for the properties that use it,
 * and writes dates back as UTC strings with millisecond precision and a Z suffix. ReadJson handles
 * raw strings through the public Parse, and also values the JSON reader has already turned into
 * dates. Anything else becomes null, or DateTime.MinValue for a non-nullable target. Parse first
 * rewrites an offset that has no colon, then tries the fixed formats, then a general parse, taking
 * a value without an offset as UTC.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

/// <summary>
/// Reads PostFinance dates into UTC. The API reports both the UTC "Z" form of a date
/// and the form with a UTC offset; <c>DateTime.Kind</c> must end up
/// <see cref="DateTimeKind.Utc"/> so that the date is still recognized as UTC when it
/// is later serialized and read again (where JSON.NET would otherwise flag the value
/// as a local time).
/// </summary>
public class PostFinanceDateTimeConverter : JsonConverter
{
    /// <summary>
    /// Tried in order by TryParseExact; the F specifiers accept up to seven fractional digits, and
    /// the last format has no offset, so it relies on AssumeUniversal.
    /// </summary>
    private static readonly string[] _formats = new[]
    {
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzz",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
    };

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
    }

    /// <summary>
    /// Accepts both "+01:00" and "+0100", and also values
    /// that JSON.NET has already converted into a <see cref="DateTime"/> with a local kind.
    /// </summary>
    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.String)
        {
            // A string that Parse cannot read falls through to the default below instead of
            // throwing.
            var parsed = Parse((string)reader.Value);
            if (parsed != null)
                return parsed.Value;
        }
        else if (reader.TokenType == JsonToken.Date)
        {
            // A DateTimeOffset is reduced to its UTC instant; a DateTime with Local kind is
            // converted back to UTC, and an Unspecified one is taken as UTC, as Parse does.
            var date = reader.Value is DateTimeOffset offset
                ? offset.UtcDateTime
                : (DateTime)reader.Value;

            return date.Kind == DateTimeKind.Local
                ? date.ToUniversalTime()
                : DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        // Date missing or unparseable.
        
        return objectType == typeof(DateTime) ? DateTime.MinValue : null;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value is DateTime dateTime)
        {
            // ToUniversalTime treats an Unspecified kind as local time, so such a value is shifted
            // by the machine's offset before it is written.
            var utc = dateTime.ToUniversalTime();
            // Only milliseconds are written, so ticks below a millisecond are lost when the value
            // is written and read back.
            writer.WriteValue(utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        }
        else
        {
            // Anything that is not a DateTime, null included, is written as JSON null.
            writer.WriteNull();
        }
    }

    /// <summary>Parses a date into UTC; a ±HHmm offset (no colon) gets the colon inserted first.</summary>
    public static DateTime? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        text = text.Trim();

        // Inserts the missing colon in an offset, e.g. a value ending "+0130" becomes "+01:30". A
        // value already ending "+01:30" or "Z" fails the checks and is left unchanged, and the 'T'
        // check keeps values without a time part out.
        if (text.Length > 5 && (text[text.Length - 5] == '+' || text[text.Length - 5] == '-') &&
            char.IsDigit(text[text.Length - 4]) && char.IsDigit(text[text.Length - 1]) &&
            text.IndexOf('T') > 0)
        {
            text = text.Substring(0, text.Length - 2) + ":" + text.Substring(text.Length - 2);
        }

        // AssumeUniversal makes a string without an offset count as UTC, and UtcDateTime always
        // yields Kind Utc.
        if (DateTimeOffset.TryParseExact(text, _formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var exact))
        {
            return exact.UtcDateTime;
        }

        // A general parse with the invariant culture, for shapes the fixed formats do not cover.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var generic))
        {
            return generic.UtcDateTime;
        }

        // Null lets ReadJson fall back to its default for the target type.
        return null;
    }
}
