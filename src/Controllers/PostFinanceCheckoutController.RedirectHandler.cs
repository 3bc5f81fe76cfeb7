/*
 * Sends a customer whose order already exists, and whose payment is still pending, to the
 * PostFinance hosted payment step. Orders it must not touch are filtered out first. It then tries
 * to reuse the order's recorded transaction, then an active previous attempt, and creates a new
 * transaction only when neither can be reused. Reuse paths read the state through _paymentManager,
 * reconcile the order with CheckTransactionAsync, and end in the CheckoutCompleted route or in
 * RedirectToHostedPageAsync. Gateway errors and any other exception become an error page that
 * links back to the cart.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

public partial class PostFinanceCheckoutController : BasePaymentController
{
    /// <summary>
    /// Handles redirect to payment page in case of PostFinance Checkout redirect.
    /// </summary>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        // An inactive plugin throws here instead of returning a result. Every later failure in
        // this action returns a result instead.
        if (!await IsPluginActiveAsync()) throw new NopException("PostFinance Checkout module cannot be loaded");
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // Missing, deleted and foreign orders all get the same Challenge result, so an orderId
        // from the query cannot act on another customer's order.
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
        {
            return Challenge();
        }
        // Orders paid with another payment method are left alone, and the customer is sent to the
        // ordinary order details page.
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });
        }

        if (_showDebugInfo)
        {
            await LogAsync(
                $"RedirectHandler: orderId={order.Id}, status={order.PaymentStatus}, transactionId={order.AuthorizationTransactionId}");
        }

        // Only Pending orders may start a payment. For example, a Paid order yields the
        // PaymentNotPossible text, filled with its custom order number and status, with a link to
        // the cart.
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            var message = string.Format(await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.PaymentNotPossible"), order.CustomOrderNumber, order.PaymentStatus);
            return await RenderErrorAsync(message, null, GetCartUrl());
        }

        // An earlier redirect already finished: the order was created after the payment.
        // Issuing a new payment page would charge a new transaction under the same order.
        if (await _paymentManager.IsOrderCreatedAfterPaymentAsync(order))
        {
            return await RedirectToOrderConfirmationAsync(order, null);
        }

        try
        {
            // A non-positive id skips both reuse attempts and goes straight to creating a new
            // transaction.
            var activeTransactionId = ParseTransactionId(order.AuthorizationTransactionId);
            if (activeTransactionId > 0)
            {
                var existing = await _paymentManager.GetTransactionAsync(activeTransactionId, order.StoreId);
                // If the recorded transaction already resolves to a paid state,
                // RedirectToOrderConfirmationAsync reconciles the order with it before showing the
                // completed page.
                if (IsPaidState(_paymentManager.ResolveState(existing))) return await RedirectToOrderConfirmationAsync(order, existing);
                if (existing != null)
                {
                    // The order is reconciled here in either case: while the transaction is still
                    // active and once the validity window has passed.
                    await _paymentManager.CheckTransactionAsync(existing, order);
                    // The state is read again after the reconciliation call, and this second
                    // reading decides between completion, reuse and a new transaction.
                    var activeState = _paymentManager.ResolveState(existing);
                    if (IsPaidState(activeState))
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                    if (activeState == PostFinanceTransactionState.Open || activeState == PostFinanceTransactionState.Unknown)
                    {
                        // An Open or Unknown transaction is reused only inside its validity
                        // window. The customer then goes back to the same hosted page instead of
                        // getting a second transaction.
                        if (!_paymentManager.IsTimedOut(existing))
                        {
                            if (_showDebugInfo)
                            {
                                await LogAsync(
                                    $"RedirectHandler: orderId={order.Id}, pending transactionId={existing.Id}, state={existing.State}, redirecting.");
                            }
                            return await RedirectToHostedPageAsync(existing, order);
                        }
                    }
                    // terminal failure or expired pending transaction - create a new one below
                }

                // A previous attempt for the order may already be paid or still pending.
                var previous = await _paymentManager.FindActivePreviousAttemptAsync(order, true);
                if (IsPaidState(_paymentManager.ResolveState(previous))) return await RedirectToOrderConfirmationAsync(order, previous);
                if (previous != null)
                {
                    var previousState = _paymentManager.ResolveState(previous);
                    if (IsPaidState(previousState))
                    {
                        await _paymentManager.CheckTransactionAsync(previous, order);
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                    }
                    // A previous attempt is reused only when it is Open and not timed out. Unlike
                    // the recorded transaction, an Unknown previous attempt falls through to a new
                    // transaction.
                    if (previousState == PostFinanceTransactionState.Open && !_paymentManager.IsTimedOut(previous))
                    {
                        if (_showDebugInfo)
                        {
                            await LogAsync(
                                $"RedirectHandler: orderId={order.Id}, previous pending attempt transactionId={previous.Id}, redirecting.");
                        }
                        return await RedirectToHostedPageAsync(previous, order);
                    }
                }
            }

            // The return and cancel URLs are built from the customer GUID and order GUID, the same
            // pair of values that ReturnHandler and CancelHandler take as parameters.
            var customerGuid = customer.CustomerGuid;
            var returnUrl = GetReturnUrl(customerGuid, order.OrderGuid);
            var failureUrl = GetCancelUrl(customerGuid, order.OrderGuid);

            var transaction = await _paymentManager.CreateTransactionForOrderAsync(
                order,
                customer,
                store,
                returnUrl,
                failureUrl);

            // Settings come from the order's store, so the integration mode sent with the method
            // query matches that store.
            var settings = await _paymentManager.LoadSettingsAsync(order.StoreId);
            try
            {
                var integration = settings.IntegrationMode == IntegrationMode.Lightbox
                    ? PostFinanceCheckoutDefaults.LightboxIntegrationMode
                    : PostFinanceCheckoutDefaults.PaymentPageIntegrationMode;
                var methods = await _paymentManager.GetTransactionPaymentMethodsAsync(
                    transaction.Id, integration, order.StoreId);
                // A null list means the methods could not be determined, and the redirect goes
                // ahead. Only an empty list stops the flow: it adds an order note shown to the
                // customer and renders an error page linked to the cart.
                if (methods != null && !methods.Any())
                {
                    await _paymentManager.SaveOrderNoteAsync(order,
                        $"PostFinance checkout transaction has no possible payment method: transactionId={transaction.Id}, transaction={transaction}, integration={integration}.",
                        displayToCustomer: true);

                    var message = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.NoPaymentPossible");
                    return await RenderErrorAsync(message, null, GetCartUrl());
                }
            }
            catch (PostFinanceException pfe)
            {
                // A failure to query payment methods is only logged. The customer is still sent to
                // the hosted page of the new transaction.
                await LogAsync(
                    $"RedirectHandler: orderId={order.Id}, could not check possible payment methods for transactionId={transaction.Id}, message={pfe.Message}");
            }

            return await RedirectToHostedPageAsync(transaction, order);
        }
        catch (PostFinanceException exc)
        {
            // Gateway errors are logged, recorded as an order note hidden from the customer, and
            // shown with the TransactionFailed text formatted with the exception message.
            await _logger.ErrorAsync($"Error while processing order #{order.Id}: {exc.Message}", exc);
            await _paymentManager.SaveOrderNoteAsync(order, "Error: " + exc.Message,
                displayToCustomer: false);

            var message = string.Format(await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.TransactionFailed"), exc.Message);
            return await RenderErrorAsync(message, null, GetCartUrl());
        }
        catch (Exception exc)
        {
            // Any other exception is logged and shown with the TransactionError text, but it
            // leaves no order note.
            await _logger.ErrorAsync($"Error while processing order #{order.Id}: {exc.Message}", exc);

            var message = string.Format(await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.TransactionError"), exc.Message);
            return await RenderErrorAsync(message, null, GetCartUrl());
        }
    }
}
