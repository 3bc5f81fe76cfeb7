/*
 * Reads a PostFinance transaction's state and time limits and finds the store order the
 * transaction belongs to. ResolveState maps the state text to the plugin's state enum, and
 * IsTimedOut compares the authorization timeout and end-of-life times with the current UTC time.
 * GetNopOrderForTransactionAsync takes the order GUID from the transaction metadata, retries the
 * lookup while no order is found, and then checks that the order really carries this transaction.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    public virtual PostFinanceTransactionState ResolveState(PostFinanceTransaction transaction)
    {
        if (transaction == null)
            return PostFinanceTransactionState.Unknown;

        var state = transaction.State;

        // The checks run in this order and the first match wins; state text that matches none of
        // them gives Unknown.
        if (PostFinanceTransactionStatus.IsOpen(state))
            return PostFinanceTransactionState.Open;
        if (PostFinanceTransactionStatus.Is(state, "AUTHORIZED"))
            return PostFinanceTransactionState.Authorized;
        if (PostFinanceTransactionStatus.Is(state, "COMPLETED"))
            return PostFinanceTransactionState.Completed;
        if (PostFinanceTransactionStatus.Is(state, "FULFILL"))
            return PostFinanceTransactionState.Fulfill;
        if (PostFinanceTransactionStatus.Is(state, "DECLINE"))
            return PostFinanceTransactionState.Decline;
        if (PostFinanceTransactionStatus.Is(state, "FAILED"))
            return PostFinanceTransactionState.Failed;
        if (PostFinanceTransactionStatus.Is(state, "VOIDED"))
            return PostFinanceTransactionState.Voided;

        return PostFinanceTransactionState.Unknown;
    }

    public virtual bool IsTimedOut(PostFinanceTransaction transaction)
    {
        // A missing transaction counts as timed out.
        if (transaction == null)
            return true;

        var now = DateTime.UtcNow;
        // A passed authorization timeout decides first; otherwise end of life decides, and with
        // neither set the transaction is not timed out.
        if (transaction.AuthorizationTimeoutOn.HasValue && transaction.AuthorizationTimeoutOn.Value <= now)
            return true;
        if (transaction.EndOfLife.HasValue)
            return transaction.EndOfLife.Value <= now;

        return false;
    }

    public virtual async Task<Order> GetNopOrderForTransactionAsync(PostFinanceTransaction transaction)
    {
        var orderGuidRaw = transaction?.GetMetadata(PostFinanceCheckoutDefaults.MetadataOrderGuid);
        if (string.IsNullOrWhiteSpace(orderGuidRaw) || !Guid.TryParse(orderGuidRaw, out var orderGuid))
            return null;

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // While no order is found, the lookup is repeated up to OrderLookupRetries more times with
        // OrderLookupDelayMs between tries, so the wait is at most their product beyond the first
        // query.
        for (var i = 0; order == null && i < PostFinanceCheckoutDefaults.OrderLookupRetries; i++)
        {
            await Task.Delay(PostFinanceCheckoutDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }
        if (order == null)
            return null;

        // The order is reloaded by id, and a matching GUID alone is not enough:
        // IsTransactionOfOrderAsync must also confirm the transaction id, or null is returned.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (!await IsTransactionOfOrderAsync(order, transaction.Id))
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Transaction {transaction.Id} does not match Nop order {order.Id} (authorization trx {order.AuthorizationTransactionId}).");
            return null;
        }

        return order;
    }
}
