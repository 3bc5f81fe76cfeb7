/*
 * Stores an order's hosted checkout as JSON: the current PostFinance transaction plus a compact
 * string of earlier transactions it replaced. FindAttempt and References check the current
 * transaction first and then the parsed history. PushCurrentAttempt moves the current attempt to
 * the front of the history and zeroes TransactionId, so a new transaction can be set afterwards.
 * The history is semicolon-separated "id|amount|currency|rate" entries, written by FormatAttempts
 * and read by ParseAttempts; together they drop invalid ids and repeats. Every history rewrite
 * goes through FormatAttempts, so its entry cap applies to every stored list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;

public class PostFinancePendingCheckout
{
    /// <summary>The order this hosted checkout was created for.</summary>
    [JsonProperty("orderGuid")]
    public Guid OrderGuid { get; set; }

    /// <summary>PostFinance transaction id of the current hosted checkout.</summary>
    [JsonProperty("transactionId")]
    public long TransactionId { get; set; }

    [JsonProperty("spaceId")]
    public long SpaceId { get; set; }

    [JsonProperty("storeId")]
    public int StoreId { get; set; }

    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }

    [JsonProperty("rate")]
    public decimal Rate { get; set; }

    [JsonProperty("orderTotal")]
    public decimal OrderTotal { get; set; }

    [JsonProperty("cartFingerprint")]
    public string CartFingerprint { get; set; }

    /// <summary>Order language.</summary>
    [JsonProperty("languageId")]
    public int LanguageId { get; set; }

    [JsonProperty("currencyId")]
    public int CurrencyId { get; set; }

    [JsonProperty("customerIp")]
    public string CustomerIp { get; set; }

    [JsonProperty("integrationMode")]
    public int IntegrationMode { get; set; }

    [JsonProperty("merchantReference")]
    public string MerchantReference { get; set; }

    [JsonProperty("createdOnUtc")]
    public DateTime CreatedOnUtc { get; set; }

    [JsonProperty("updatedOnUtc")]
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Previous hosted checkouts of this order, kept ("transactionId|amount|currency|rate")
    /// after a transaction was reset to be replaced by a new one.
    /// </summary>
    [JsonProperty("previousAttempts")]
    public string PreviousAttempts { get; set; }

    /// <summary>
    /// True when the id is the current transaction or any parsed previous one; ids of zero or below
    /// never match.
    /// </summary>
    public bool References(long transactionId)
    {
        return FindAttempt(transactionId) != null;
    }

    /// <summary>The transaction and the amount, currency and rate of its hosted checkout.</summary>
    public (long TransactionId, decimal? Amount, string Currency, decimal? Rate)? FindAttempt(long transactionId)
    {
        // Zero is the vacated value PushCurrentAttempt leaves behind, so without this guard an id
        // of 0 would match a checkout that has no current transaction.
        if (transactionId <= 0)
            return null;

        // The current attempt is checked before the history, so its values win if the same id also
        // appears among previous attempts.
        if (TransactionId == transactionId)
            return CurrentAttempt();

        // The history string is parsed again on every call; ParseAttempts has already dropped
        // repeated ids, so at most one entry can match.
        foreach (var attempt in ParsePreviousAttempts())
            if (attempt.TransactionId == transactionId)
                return attempt;

        return null;
    }

    public IList<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)> ParsePreviousAttempts()
    {
        return ParseAttempts(PreviousAttempts);
    }

    /// <summary>The order's other hosted checkouts besides the given transaction.</summary>
    public string OtherAttempts(long transactionId)
    {
        // Builds the history as it would read if the given transaction became current. The old
        // current attempt goes first, then previous entries minus both ids, so neither is listed
        // twice. Example: current 7 with Amount 0, previous "5;3", called with 5, gives "7;3".
        var attempts = new List<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)>();

        if (TransactionId > 0 && TransactionId != transactionId)
            attempts.Add(CurrentAttempt());

        attempts.AddRange(ParsePreviousAttempts()
            .Where(a => a.TransactionId != transactionId && a.TransactionId != TransactionId));

        return FormatAttempts(attempts);
    }

    /// <summary>Keeps the current hosted checkout as a previous one and vacates the transaction.</summary>
    public void PushCurrentAttempt()
    {
        // Only a real transaction is archived; with TransactionId 0 the history stays as it is and
        // only the timestamp changes.
        if (TransactionId > 0)
        {
            var current = CurrentAttempt();
            // Removes an older entry with the same id, so the pushed attempt replaces it instead
            // of appearing twice.
            var attempts = ParsePreviousAttempts()
                .Where(a => a.TransactionId != current.TransactionId)
                .ToList();

            // Newest first: FormatAttempts keeps only the first PreviousTransactionsMax entries,
            // so the oldest ones are dropped once the cap is exceeded.
            attempts.Insert(0, current);

            PreviousAttempts = FormatAttempts(attempts);
        }

        TransactionId = 0;
        UpdatedOnUtc = DateTime.UtcNow;
    }

    private (long TransactionId, decimal? Amount, string Currency, decimal? Rate) CurrentAttempt()
    {
        // A non-positive amount or rate and a blank currency become null, and the currency is
        // trimmed and upper-cased. When Amount is null, FormatAttempts writes only the id, so the
        // currency and rate of such an attempt are not kept in the history.
        return (TransactionId, Amount > 0 ? Amount : null, string.IsNullOrWhiteSpace(Currency) ? null : Currency.Trim().ToUpperInvariant(), Rate > 0 ? Rate : null);
    }

    public static IList<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)> ParseAttempts(string value)
    {
        var attempts = new List<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)>();

        if (string.IsNullOrWhiteSpace(value))
            return attempts;

        // Entries are split on ';' with empty entries removed, so a stray or trailing ';' is
        // harmless; fields within an entry are split on '|'.
        foreach (var entry in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('|');
            var id = ParseId(parts[0]);

            // Entries with an unusable id, and later entries that repeat an id, are skipped, so
            // the first occurrence of each id wins.
            if (id <= 0 || attempts.Any(a => a.TransactionId == id))
                continue;

            // Missing fields become null, so a bare "42" entry parses as id 42 with no amount,
            // currency or rate.
            var amount = parts.Length > 1 ? PostFinanceAmountHelper.ParseInvariant(parts[1]) : null;
            var currency = parts.Length > 2 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2].Trim().ToUpperInvariant() : null;
            var rate = parts.Length > 3 ? PostFinanceAmountHelper.ParseInvariant(parts[3]) : null;

            // Only the rate is filtered here: a rate of zero or below becomes null, while the
            // amount is kept as parsed.
            attempts.Add((id, amount, currency, rate > 0 ? rate : null));
        }

        return attempts;
    }

    public static string FormatAttempts(IEnumerable<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)> attempts)
    {
        // Null input gives an empty string. Ids of zero or below are removed before Take, so the
        // cap counts only valid entries. An entry without an amount is written as its bare id;
        // otherwise all four fields are written, with an empty rate field when the rate is null.
        return string.Join(";", (attempts ?? Enumerable.Empty<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)>())
            .Where(a => a.TransactionId > 0)
            .Take(PostFinanceCheckoutDefaults.PreviousTransactionsMax)
            .Select(a => a.Amount == null
                ? a.TransactionId.ToString(CultureInfo.InvariantCulture)
                : $"{a.TransactionId.ToString(CultureInfo.InvariantCulture)}|{PostFinanceAmountHelper.ToInvariant(a.Amount.Value)}|{a.Currency}|{(a.Rate == null ? "" : PostFinanceAmountHelper.ToInvariant(a.Rate.Value))}"));
    }

    private static long ParseId(string id)
    {
        // NumberStyles.None rejects signs, decimal points and thousands separators, and the Trim
        // handles outer spaces. Text that does not parse, overflows or is not positive yields 0,
        // which callers treat as no id.
        return !string.IsNullOrWhiteSpace(id) && long.TryParse(id.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : 0;
    }
}
