using System.Globalization;
using System.Text;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Microsoft.Extensions.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    #region Methods

    //https://developers.postfinance.ch/en/checkout-api-webhooks#transaction-advance-or-merge
    /// <summary>
    /// Creates a Nop order for a PostFinance transaction, or resumes an already existing one.
    /// </summary>
    public async Task<PostFinanceCreateOrderResult> CreateOrderAsync(Store store, PostFinanceTransaction transaction, bool fromWebhook, bool differentCustomer, Guid orderGuid, Customer? customer)
    {
        if (store is null)
            throw new ArgumentNullException(nameof(store));

        if (transaction is null || transaction.Id <= 0)
            throw new ArgumentNullException(nameof(transaction));

        var result = new PostFinanceCreateOrderResult();

        //if the order exists, we still want to log it, if we include additional information
        //e.g. warnings about having to update fields, when the order is resumed by Webhooks

        var source = fromWebhook
            ? "Webhook"
            : differentCustomer
                ? "LoggedInOrderResume"
                : "Postback";

        var settings = await LoadSettingsAsync(store.Id);

        //lock the current postback/webhook
        using var _ = await PostFinanceOrderLock.LockAsync(orderGuid, 30000);

        //check if the provided identifier already has an associated order in the db (e.g. anonymous postback, but webhook comes back with api user)
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (order is not null)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"PostFinancePayment_Information_LF_1002:{order.Id},{orderGuid},{source},{transaction.Id}");

            result.Status = PostFinanceCreateOrderStatus.Existing;
            result.Order = await _orderService.GetOrderByIdAsync(order.Id);

            return result;
        }

        //if it does not exist then check the latest transaction id state (the webhook could arrive later, and there may be a resume scenario from another session while this was still being handled)
        var tx = await GetTransactionAsync(transaction.Id, store.Id);
        var state = ResolveState(tx);

        //if it cannot find the order, and the transaction is not fulfilled or authorized, then abort
        if (tx is null || !IsSuccessfullyPaidState(state))
        {
            await LogDebugAsync($"PostFinancePayment_Information_LF_1003:{transaction.Id},{(tx is null ? "null" : GetNormalizedTransactionState(tx))},{source},{orderGuid}");

            result.Status = PostFinanceCreateOrderStatus.NotPaid;
            return result;
        }

        if (tx.RefundedAmount > 0)
        {
            await _logger.WarningAsync($"PostFinancePayment_Warning_LF_1004:{tx.Id},{tx},{FormatAmount(tx.RefundedAmount, tx.Currency)},{orderGuid},{source}");

            result.Status = PostFinanceCreateOrderStatus.Reversed;
            return result;
        }

        //the idea is to check the stored customer guid against the transaction, for the provided customer id (the customer id can obviously come from the postback - if the customer id is not null and accurate)

        string? error = null;
        PostFinancePendingCheckout? pendingCheckout = null;

        if (customer is null || customer.Deleted)
            error = "No customer";
        else
        {
            //read the pending checkout exactly once
            pendingCheckout = await GetPendingCheckoutAsync(customer, store.Id);

            //if the target transaction id is the same as the stored one, and the order guid is the same as the stored one, and it's the same session HTTPcontext for the same anonymous user, then this is our session snapshot
            if (pendingCheckout is null || pendingCheckout.OrderGuid != orderGuid || !pendingCheckout.References(tx.Id))
            {
                error = $"Pending order guid empty? {pendingCheckout?.OrderGuid.ToString() ?? "null"}, Pending transaction empty? {pendingCheckout?.TransactionId.ToString(CultureInfo.InvariantCulture) ?? "null"}";

                //if the pending checkout is out of sync, then we do not continue with the cart/attributes referenced from it
                pendingCheckout = null;
            }
        }

        //verify store data with the store linked to the pending checkout identity
        if (error is null && fromWebhook)
        {
            var currentStore = await _storeContext.GetCurrentStoreAsync();

            if (currentStore.Id != pendingCheckout!.StoreId)
            {
                await _logger.ErrorAsync($"PostFinancePayment_Error_LF_1010:{tx.Id},{tx},{pendingCheckout.StoreId},{currentStore.Id}");
                result.Status = PostFinanceCreateOrderStatus.Deferred;
                return result;
            }
        }

        if (error is null)
        {
            //when we resume the order on a postback and we are in a different session (e.g. user may have logged out on another browser, or the session ties to an anonymous session)
            //in this case, we also need to use the pending checkout, as the cart might have more items than the cart that it initiated
            //when we resume the order on a webhook
            if (fromWebhook || differentCustomer)
            {
                //read the important customer fields from the pending checkout
                await CompleteCheckoutAsync(pendingCheckout, customer, fromWebhook);
            }

            //only created when error is null
            var (pfOrder, warnings) = await CreateOrderFromCheckoutTransactionAsync(pendingCheckout, tx, customer, store, source);

            if (pfOrder is not null)
            {
                result.Status = PostFinanceCreateOrderStatus.Created;
                result.Order = pfOrder;

                return result;
            }

            foreach (var warning in warnings)
                result.Warnings.Add(warning);

            error = string.Join(Environment.NewLine, warnings);
        }

        //add log message
        var sb = new StringBuilder();
        sb.AppendLine($"PostFinancePayment_Error_LF_1006:{tx.Id},{tx},{GetNormalizedTransactionState(tx)},{customer?.Id.ToString(CultureInfo.InvariantCulture) ?? "null"},{orderGuid},{store.Id},{source},{error}");

        //automatic refunding is additional and therefore optional
        var refunded = false;

        if (settings.RefundWhenOrderFails)
        {
            var refundMessage = "";

            (refunded, refundMessage) = await RefundAndCancelAsync(tx, store.Id, orderGuid);

            sb.AppendLine(refunded ? $"Refund succeeded: {refundMessage}" : $"Refund failed: {refundMessage}");

            //if refunded we clear the pending checkout altogether
            if (refunded && pendingCheckout is not null)
            {
                await ClearPendingCheckoutAsync(customer, store.Id);
            }
        }
        else
        {
            if (pendingCheckout is not null)
                sb.AppendLine("The pending checkout is not cleared, and must be handled separately on the next visit.");
            else
                sb.AppendLine("There was nothing to do. The pending checkout is already cleared.");
        }

        await _logger.ErrorAsync(sb.ToString());

        await LogDebugAsync(sb.ToString());

        result.Status = refunded
            ? PostFinanceCreateOrderStatus.Reversed
            : PostFinanceCreateOrderStatus.Failed;

        return result;
    }
    #endregion
}
