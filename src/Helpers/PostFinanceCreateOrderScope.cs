using System;
using System.Threading;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

/// <summary>
/// Ambient marker that carries the order guid and transaction id of the current order-creation
/// call along the async flow. Disposing the returned scope restores the previous value.
/// </summary>
public static class PostFinanceCreateOrderScope
{
    private sealed class Scope
    {
        public Scope(Guid orderGuid, long transactionId)
        {
            OrderGuid = orderGuid;
            TransactionId = transactionId;
        }
        public Guid OrderGuid { get; }
        public long TransactionId { get; }
    }

    private static readonly AsyncLocal<Scope> current = new();

    /// <summary>Order guid of the active scope, or <see cref="Guid.Empty"/> when none is active.</summary>
    public static Guid CurrentOrderGuid => current.Value?.OrderGuid ?? Guid.Empty;

    /// <summary>Transaction id of the active scope, or 0 when none is active.</summary>
    public static long CurrentTransactionId => current.Value?.TransactionId ?? 0;

    public static IDisposable Begin(Guid orderGuid, long transactionId)
    {
        var previous = current.Value;
        current.Value = new Scope(orderGuid, transactionId);
        return new Reset(previous);
    }
    private sealed class Reset : IDisposable
    {
        private readonly Scope previous;
        private bool disposed;
        public Reset(Scope previous) => this.previous = previous;
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            current.Value = this.previous;
        }
    }
}
