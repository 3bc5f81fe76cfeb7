using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Typed exception carrying the HTTP response details of a PostFinance API error so that
/// callers can categorise failures (validation vs. auth vs. not-found vs. rate limit).
/// </summary>
public class PostFinanceException : Exception
{
    public PostFinanceException(int status, string code, string message, IDictionary<string, string> errors = null, string rawBody = null)
        : base(Compose(status, code, message, errors))
    {
        Status = status;
        Code = code;
        Detail = message;
        Errors = errors ?? new Dictionary<string, string>();
        RawBody = rawBody;
    }

    public PostFinanceException(string message, Exception inner)
        : base(message, inner)
    {
        Status = 0;
        Detail = message;
        Errors = new Dictionary<string, string>();
    }

    /// <summary>HTTP status code, or 0 when the error was a transport/parse failure.</summary>
    public int Status { get; }
    /// <summary>PostFinance error <c>code</c>.</summary>
    public string Code { get; }
    /// <summary>Human-readable message from the API.</summary>
    public string Detail { get; }
    /// <summary>Per-field validation messages, keyed by field path.</summary>
    public IDictionary<string, string> Errors { get; }
    /// <summary>Raw response body, useful for deep diagnostics.</summary>
    public string RawBody { get; }

    public bool IsUnauthorized => Status == 401;
    public bool IsForbidden => Status == 403;
    public bool IsNotFound => Status == 404;
    public bool IsConflict => Status == 409;
    public bool IsValidation => Status == 400 || Status == 422;
    public bool IsRateLimited => Status == 429;

    /// <summary>True when the error references the given field path (e.g. "customerEmailAddress").</summary>
    public bool MentionsField(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (Errors != null && Errors.Any(e =>
            (e.Key ?? "").Contains(name, StringComparison.OrdinalIgnoreCase)
            || (e.Value ?? "").Contains(name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return (Detail ?? "").Contains(name, StringComparison.OrdinalIgnoreCase);
    }

    private static string Compose(int status, string code, string message, IDictionary<string, string> errors)
    {
        string m = string.IsNullOrWhiteSpace(message)
            ? $"PostFinance API returned HTTP {status}"
            : message.Trim();

        if (!string.IsNullOrWhiteSpace(code))
        {
            m = m + " (" + code.Trim() + ")";
        }

        if (errors != null && errors.Any())
        {
            m = m + " Details: " + string.Join("; ", errors.Select(e => e.Key + ": " + e.Value)) + ".";
        }

        return m;
    }
}
