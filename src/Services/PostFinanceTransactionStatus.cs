/*
 * Constants and predicates sort PostFinance transaction statuses and operation states into groups
 * by trimmed, case-insensitive string comparison, and the operation-state checks reuse the
 * transaction-status comparer.
 */
using System;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public static class PostFinanceTransactionStatus
{
    public const string Create = "CREATE";
    public const string Pending = "PENDING";
    public const string Confirmed = "CONFIRMED";
    public const string Processing = "PROCESSING";
    public const string Failed = "FAILED";
    public const string Authorized = "AUTHORIZED";
    public const string Voided = "VOIDED";
    public const string Completed = "COMPLETED";
    public const string Fulfill = "FULFILL";
    public const string Decline = "DECLINE";
    /// <summary>
    /// AUTHORIZED and COMPLETE_DEFERRED fall in no group below, so IsOpen, IsPaid and
    /// IsFinalFailure all return false for them.
    /// </summary>
    public const string Completing = "COMPLETE_DEFERRED";

    /// <summary>
    /// Null becomes empty and only the status is trimmed, not expected; for example " completed "
    /// matches Completed, while null matches no constant.
    /// </summary>
    public static bool Is(string status, string expected)
        => string.Equals((status ?? "").Trim(), expected, StringComparison.OrdinalIgnoreCase);

    public static bool IsOpen(string status)
        => Is(status, Create) || Is(status, Pending) || Is(status, Confirmed) || Is(status, Processing);

    public static bool IsPaid(string status)
        => Is(status, Completed) || Is(status, Fulfill);

    public static bool IsFinalFailure(string status)
        => Is(status, Failed) || Is(status, Voided) || Is(status, Decline);
}

/// <summary>
/// Create, Pending and Failed share their spellings with the transaction-status constants.
/// </summary>
public static class PostFinanceOperationState
{
    public const string Create = "CREATE";
    public const string Scheduled = "SCHEDULED";
    public const string Pending = "PENDING";
    public const string ManualCheck = "MANUAL_CHECK";
    public const string Failed = "FAILED";
    public const string Successful = "SUCCESSFUL";

    public static bool IsSuccess(string state)
        => PostFinanceTransactionStatus.Is(state, Successful);

    /// <summary>
    /// MANUAL_CHECK counts as pending, and a state outside every list makes all three predicates
    /// return false.
    /// </summary>
    public static bool IsPending(string state)
        => PostFinanceTransactionStatus.Is(state, Create)
        || PostFinanceTransactionStatus.Is(state, Scheduled)
        || PostFinanceTransactionStatus.Is(state, Pending)
        || PostFinanceTransactionStatus.Is(state, ManualCheck);

    public static bool IsFailed(string state)
        => PostFinanceTransactionStatus.Is(state, Failed);
}
