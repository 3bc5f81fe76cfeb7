/*
 * Handles a shopper's return from the PostFinance payment page and turns it into a redirect or a
 * message page. It first checks that the order guid matches the customer's pending checkout for
 * the current store. It then loads that checkout's transaction, polling briefly while it reports
 * Open, and falls back to earlier paid attempts when the current one is not paid. Unpaid results
 * either keep the checkout pending or cancel it. Paid results go to the payment manager for order
 * creation, and the outcome status picks the final response.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Logging;
using Nop.Services.Localization;
using Nop.Web.Framework.Controllers;
using System.Net;
using Nop.Core.Domain.Customers;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

public partial class PostFinanceCheckoutController : BasePaymentController
{
    /// <summary>
    /// The differentCustomer flag suppresses the retry and continue links and changes the success
    /// case into a message page instead of the completion redirect.
    /// </summary>
    private async Task<IActionResult> HandleReturnAsync(bool differentCustomer, Customer customer, Guid orderGuid)
    {
        var currentStore = await _storeContext.GetCurrentStoreAsync();

        // Null URLs mean the error page gets no retry or continue link when the return belongs to
        // a different customer.
        var retryUrl = differentCustomer ? null : GetCheckoutUrl();
        var retryLinkText = await GetRetryLinkTextAsync();
        var continueUrl = differentCustomer ? null : GetCartUrl();
        var continueLinkText = await GetContinueLinkTextAsync();

        var pendingCheckout = await _paymentManager.GetPendingCheckoutAsync(customer, currentStore.Id);

        // No pending checkout, or one for another order guid: if a non-deleted order already
        // exists for the guid, control passes to the return handler route with both guids instead
        // of showing an error.
        if (pendingCheckout == null || orderGuid != pendingCheckout.OrderGuid)
        {
            var existingOrder = await _orderService.GetOrderByGuidAsync(orderGuid);
            if (existingOrder != null && !existingOrder.Deleted)
                return RedirectToRoute(PostFinanceCheckoutDefaults.ReturnHandlerRoute, new { customerGuid = customer.CustomerGuid, orderGuid });

            if (_showDebugInfo)
                await LogAsync($"[Return] orderGuid={orderGuid}, customerId={customer.Id}, PostFinancePendingCheckout.OrderGuid={pendingCheckout?.OrderGuid}. No pending checkout or order found.");

            var warningNoPaid = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.WarningNoPaid");
            // Unlike the later errors, this one always links to the cart, even when
            // differentCustomer is true.
            return await ReturnErrorAsync(String.Format(warningNoPaid, orderGuid), GetCartUrl(), continueLinkText);
        }

        // get needed objects
        PostFinanceTransaction? transaction = null;
        // If the checkout has no transaction id (zero or less), no lookup happens: state stays
        // Unknown, so only previous attempts can supply a transaction, and otherwise the null
        // check below shows ErrorAuthorizing.
        PostFinanceTransactionState state = PostFinanceTransactionState.Unknown;
        try
        {
            if (pendingCheckout.TransactionId > 0)
            {
                // Polls while the state stays Open, with a delay only between fetches; for
                // example, with 3 retries that is at most 3 fetches and 2 delays. A null
                // transaction or any non-Open state ends the loop early, and the state can still
                // be Open after the last attempt.
                for (var attempt = 0; attempt < PostFinanceCheckoutDefaults.ReturnStatusRetries; attempt++)
                {
                    transaction = await _paymentManager.GetTransactionAsync(pendingCheckout.TransactionId, currentStore.Id);
                    state = _paymentManager.ResolveState(transaction);
                    // retry only on transient states (PostFinance may report intermediate state during flow)
                    if (transaction == null || state != PostFinanceTransactionState.Open)
                        break;
                    if (attempt < PostFinanceCheckoutDefaults.ReturnStatusRetries - 1)
                        await Task.Delay(PostFinanceCheckoutDefaults.ReturnStatusDelayMs);
                }

                // A loaded transaction that IsCreateModeTransaction rejects for this order guid
                // stops the return with an error right away, before any previous attempt is
                // examined.
                if (transaction != null && !IsCreateModeTransaction(transaction, orderGuid))
                {
                    await _logger.ErrorAsync($"Transaction {transaction.Id} orderGuid mismatch: {PostFinanceCheckoutDefaults.MetadataOrderGuid}='{transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataOrderGuid)}', {PostFinanceCheckoutDefaults.MetadataCreateOrderMode}='{transaction.GetMetadata(PostFinanceCheckoutDefaults.MetadataCreateOrderMode)}', expected {orderGuid}.");

                    var errorAuthorizing = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.ErrorAuthorizing");
                    return await ReturnErrorAsync(errorAuthorizing, retryUrl, retryLinkText);
                }
            }

            // Earlier attempts are searched only when the current transaction is not paid; the
            // first one that is paid and passes IsCreateModeTransaction replaces the current
            // transaction and state.
            if (!IsPaidState(state))
            {
                // try the previous attempts
                foreach (var (previousId, _, _, _) in pendingCheckout.ParsePreviousAttempts())
                {
                    PostFinanceTransaction? previousTransaction;
                    try
                    {
                        previousTransaction = await _paymentManager.GetTransactionAsync(previousId, currentStore.Id);
                    }
                    catch (PostFinanceException previousException)
                    {
                        await _logger.WarningAsync($"Could not load previous PostFinance transaction {previousId} for order {orderGuid}: {previousException.Message}", previousException);
                        // A previous attempt that fails to load is logged as a warning and
                        // skipped, so one bad id does not abort the whole return.
                        continue;
                    }

                    var previousState = _paymentManager.ResolveState(previousTransaction);
                    if (IsPaidState(previousState) && IsCreateModeTransaction(previousTransaction, orderGuid))
                    {
                        transaction = previousTransaction;
                        state = previousState;
                        break;
                    }
                }
            }
        }
        catch (PostFinanceException requestException)
        {
            // Reached by PostFinanceException from the current-transaction fetches or from calls
            // outside the inner catch; the log names the pending transaction id whichever call
            // failed.
            await _logger.ErrorAsync($"Could not load PostFinance transaction {pendingCheckout.TransactionId} for order {orderGuid}: {requestException.Message}", requestException);

            var errorRequest = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.ErrorRequest");
            return await ReturnErrorAsync(string.Format(errorRequest, requestException.Message), retryUrl, retryLinkText);
        }

        // Null here means no transaction id and no paid previous attempt, or a fetch that returned
        // nothing.
        if (transaction == null)
        {
            var errorAuthorizing = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.ErrorAuthorizing");
            return await ReturnErrorAsync(errorAuthorizing, retryUrl, retryLinkText);
        }

        if (_showDebugInfo)
            await LogAsync($"[Return] orderGuid={orderGuid}, customer={customer.Id}, transactionId={transaction.Id}, state={transaction.State}, resolvedState={state}, pendingCheckout.TransactionId={pendingCheckout.TransactionId}");

        if (!IsPaidState(state))
        {
            // Open after all polling, or Unknown, is shown as pending with a continue link and
            // leaves the pending checkout untouched.
            if (state == PostFinanceTransactionState.Open || state == PostFinanceTransactionState.Unknown)
            {
                // PSP says transaction is still processing / transient state: we keep pending checkout alive.
                var messagePending = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Message.Pending");
                return await ReturnErrorAsync(messagePending, continueUrl, continueLinkText);
            }

            // Every other unpaid state cancels the pending checkout first, then shows the
            // state-specific failure text with a retry link.
            await CancelPendingCheckoutAsync(orderGuid, customer, currentStore.Id, transaction.Id);

            var errorMessage = await GetFailureTextAsync(state, transaction);
            return await ReturnErrorAsync(errorMessage, retryUrl, retryLinkText);
        }

        PostFinanceCreateOrderResult createResult;
        try
        {
            // Reached only with a paid state; fromWebhook false marks this as the browser-return
            // path, and the caller's customer and order guid are passed through.
            createResult = await _paymentManager.CreateOrderAsync(currentStore, transaction, fromWebhook: false, differentCustomer, orderGuid, customer);
        }
        catch (Exception createException)
        {
            // Any exception type is caught here, and its message is inserted into the ErrorPayment
            // text shown with the header text.
            await _logger.ErrorAsync($"Order creation failed for PostFinance transaction {transaction.Id}, orderGuid={orderGuid}: {createException.Message}", createException);

            var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.ErrorPayment"), createException.Message);
            var headers = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.Header");

            return await ErrorMessage2Async(continueUrl, continueLinkText, new[] { errorMessage, headers });
        }

        switch (createResult.Status)
        {
            case PostFinanceCreateOrderStatus.Created:
            case PostFinanceCreateOrderStatus.Existing:
            {
                var order = createResult.Order;
                // Created and Existing both require the order to belong to the returning customer;
                // otherwise Challenge is returned before the check or any redirect.
                if (order.CustomerId != customer.Id)
                    return Challenge();

                try
                {
                    await _paymentManager.CheckTransactionAsync(transaction, order);
                }
                catch (Exception checkException)
                {
                    // A failed consistency check is only logged and does not stop the shopper from
                    // reaching the completion page.
                    await _logger.ErrorAsync($"Could not check PostFinance transaction {transaction.Id} against order #{order.Id}: {checkException.Message}", checkException);
                }

                // For a different customer, the completed order is reported by its custom order
                // number with no links, instead of redirecting to the completion page.
                if (differentCustomer)
                {
                    var message = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Message.TransactionAlreadyComplete");
                    return await ReturnErrorAsync(string.Format(message, order.CustomOrderNumber), null, null);
                }

                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
            }

            case PostFinanceCreateOrderStatus.Reversed:
            {
                var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.ErrorReversed");
                return await ReturnErrorAsync(message, continueUrl, continueLinkText);
            }

            case PostFinanceCreateOrderStatus.NotPaid:
            {
                // NotPaid reloads the transaction to get its current state; a reload failure
                // leaves it null, which is then treated as pending rather than as a failure.
                PostFinanceTransaction? currentTransaction = null;
                try
                {
                    currentTransaction = await _paymentManager.GetTransactionAsync(transaction.Id, currentStore.Id);
                }
                catch (PostFinanceException reloadException)
                {
                    await _logger.WarningAsync($"Could not reload PostFinance transaction {transaction.Id} for order {orderGuid}: {reloadException.Message}", reloadException);
                }

                var currentState = _paymentManager.ResolveState(currentTransaction);
                if (currentTransaction == null || currentState == PostFinanceTransactionState.Open || currentState == PostFinanceTransactionState.Unknown)
                {
                    var messagePending = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Message.Pending");
                    return await ReturnErrorAsync(messagePending, continueUrl, continueLinkText);
                }

                // A definite unpaid state gets failure text and a retry link, but unlike the
                // earlier branch the pending checkout is not cancelled here.
                var message = await GetFailureTextAsync(currentState, currentTransaction);
                return await ReturnErrorAsync(message, retryUrl, retryLinkText);
            }

            case PostFinanceCreateOrderStatus.Deferred:
            {
                // Deferred order creation is shown with the same pending message and continue link
                // as an Open transaction.
                var message = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Message.Pending");
                return await ReturnErrorAsync(message, continueUrl, continueLinkText);
            }

            default:
            {
                // Any other status shows the result's warnings, HTML-encoded before being passed
                // on, with the header text appended as the last entry.
                var messages = createResult.Warnings.Select(w => WebUtility.HtmlEncode(w)).ToList();
                var headers = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Message.Header");
                messages.Add(headers);

                return await ErrorMessage2Async(continueUrl, continueLinkText, messages);
            }
        }
    }
}
