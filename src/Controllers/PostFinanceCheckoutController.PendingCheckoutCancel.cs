/*
 * Handles a shopper returning from a cancelled PostFinance checkout. It loads the customer's
 * pending checkout for the current store and, if it matches the order GUID, checks the state of
 * the linked transaction. A paid transaction goes on to the return handler instead of being
 * cancelled. Otherwise the pending checkout is cancelled and the shopper is sent to the cart with
 * a warning.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Web.Framework.Controllers;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutController : BasePaymentController
    {
        private async Task<IActionResult> HandleCancelAsync(Customer customer, Guid orderGuid, Guid customerGuid)
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var pfPendingCheckout = await _paymentManager.GetPendingCheckoutAsync(customer, store.Id);
            // If no pending checkout matches, an existing non-deleted order is passed to the
            // return handler. Otherwise an error page links back to the cart.
            if (pfPendingCheckout is null || pfPendingCheckout.OrderGuid != orderGuid)
            {
                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                if (order is not null && !order.Deleted)
                    return RedirectToRoute(PostFinanceCheckoutDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

                var message = string.Format(await _localizationService.GetResourceAsync("Payment.PostFinanceCheckout.ReturnHandler.Errors.OrderNotFound"), orderGuid);
                return await RenderErrorAsync(message, null, GetCartUrl());
            }

            var transaction = default(PostFinanceTransaction);
            var transactionState = PostFinanceTransactionState.Unknown;

            // With no transaction ID, nothing is fetched or cancelled and the state stays Unknown,
            // so the unconfirmed note is shown.
            if (pfPendingCheckout.TransactionId > 0)
            {
                try
                {
                    transaction = await _paymentManager.GetTransactionAsync(pfPendingCheckout.TransactionId, store.Id);
                    transactionState = _paymentManager.ResolveState(transaction);
                }
                catch (Exception exc)
                {
                    // A failed lookup is only logged. The state stays Unknown and the transaction
                    // stays null, so the checkout is still cancelled below.
                    await _logger.WarningAsync($"PostFinance transaction #{pfPendingCheckout.TransactionId} could not be verified for order {orderGuid} on the return page: {exc.Message}", exc);
                }

                // Both checks must hold. A paid transaction that fails the create-mode check is
                // still cancelled.
                if (IsPaidState(transactionState) && IsCreateModeTransaction(transaction, orderGuid))
                    return RedirectToRoute(PostFinanceCheckoutDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

                await CancelPendingCheckoutAsync(orderGuid, customer, store.Id, pfPendingCheckout.TransactionId);
            }

            if (_showDebugInfo)
                await LogAsync($"Return for order {orderGuid}, customer #{customer.Id}, PostFinance transaction #{pfPendingCheckout.TransactionId} in status {transaction?.State ?? "unknown"}.");

            // Only Failed and Decline get a failure text. Every other state, including Unknown,
            // shows the unconfirmed resource.
            var note = transactionState is PostFinanceTransactionState.Failed or PostFinanceTransactionState.Decline
                ? await GetFailureTextAsync(transactionState, transaction)
                : await _localizationService.GetResourceAsync("Payment.PostFinanceCheckout.Unconfirmed");

            _notificationService.WarningNotification(note, false);
            return RedirectToRoute("ShoppingCart");
        }
    }
}
