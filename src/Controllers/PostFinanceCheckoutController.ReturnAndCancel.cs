using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

/// <summary>
/// Controller processing user-return/cancel requests from the PostFinance payment gateway.
/// </summary>
public partial class PostFinanceCheckoutController : BasePaymentController
{
    #region Methods

    /// <summary>
    /// Handle user return from the PostFinance payment gateway.
    /// </summary>
    /// <param name="customerGuid">Identifies the customer the order belongs to.</param>
    /// <param name="orderGuid">Identifies the order being returned from the gateway.</param>
    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
    {
        //payment plugin isn't chosen as a payment method
        if (!await IsPluginActiveAsync())
            throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.PaymentMethodDisabled"));

        var (customer, differentCustomer) = await GetTransactionCustomerAsync(customerGuid);

        //unknown customer
        if (customer == null)
            return await RenderErrorAsync(
                string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.UnknownCustomer"), customerGuid));

        if (_showDebugInfo)
            await LogAsync($"ReturnHandler: customer guid - {customerGuid}, order guid - {orderGuid}, hijacked - {differentCustomer}");

        //get order by identifier
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        //order not found
        if (order is null || order.Deleted)
            return await HandleReturnAsync(differentCustomer, customer, orderGuid);

        //order doesn't belong to the customer
        if (order.CustomerId != customer.Id)
            return Challenge();

        //not a PostFinance order. Redirect to order details page
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });

        var transactionId = ParseTransactionId(order.AuthorizationTransactionId);
        if (transactionId <= 0)
        {
            var missingTransactionMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.TransactionNotFound");
            var missingRetryUrl = differentCustomer ? null : GetTransactionRedirectUrl(order.Id);
            var missingProgressUrl = GetCartUrl();
            return await RenderErrorAsync(missingTransactionMessage, missingRetryUrl, missingProgressUrl);
        }

        PostFinanceTransaction transaction = null;
        var state = PostFinanceTransactionState.Unknown;

        try
        {
            //allow the gateway a short window to report the final state
            for (var attempt = 0; attempt < PostFinanceCheckoutDefaults.ReturnStatusRetries; attempt++)
            {
                transaction = await _paymentManager.GetTransactionAsync(transactionId, order.StoreId);
                state = _paymentManager.ResolveState(transaction);

                if (transaction is null || state != PostFinanceTransactionState.Open)
                    break;

                if (attempt < PostFinanceCheckoutDefaults.ReturnStatusRetries - 1)
                    await Task.Delay(PostFinanceCheckoutDefaults.ReturnStatusDelayMs);
            }

            if (!IsPaidState(state))
            {
                //look for an active previous payment attempt
                var previousAttempt = await _paymentManager.FindActivePreviousAttemptAsync(order, false);
                if (previousAttempt != null)
                {
                    transaction = previousAttempt;
                    state = _paymentManager.ResolveState(previousAttempt);
                }
            }

            //transaction not available locally or via API
            if (transaction is null)
            {
                var missingTransactionMessage = await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.TransactionNotFound");
                var missingRetryUrl = differentCustomer ? null : GetTransactionRedirectUrl(order.Id);
                var missingProgressUrl = GetCartUrl();
                return await RenderErrorAsync(missingTransactionMessage, missingRetryUrl, missingProgressUrl);
            }

            if (_showDebugInfo)
                await LogAsync($"ReturnHandler: order Id - {order.Id}, transaction Id - {transaction.Id}, transaction state - {transaction.State}, resolved state - {state}");

            //update the order status
            await _paymentManager.CheckTransactionAsync(transaction, order);
        }
        catch (PostFinanceException exc)
        {
            await _logger.ErrorAsync($"PostFinance Payment: error processing return for transaction {transactionId}, order {order.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.TransactionNotProcessedMessage"), exc.Message);
            var retryUrl = differentCustomer ? null : GetTransactionRedirectUrl(order.Id);
            var progressUrl = GetCartUrl();
            return await RenderErrorAsync(errorMessage, retryUrl, progressUrl);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"PostFinance Payment: unexpected error processing return for transaction {transaction?.Id ?? transactionId}, order {order.Id}: {exc.Message}", exc);
            var errorMessage = string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.CalculationException"), exc.Message);
            var retryUrl = differentCustomer ? null : GetTransactionRedirectUrl(order.Id);
            var progressUrl = GetCartUrl();
            return await RenderErrorAsync(errorMessage, retryUrl, progressUrl);
        }

        if (IsPaidState(state))
        {
            //different customer is viewing this order - show a safe message instead of the order details page
            if (differentCustomer)
                return await RenderErrorAsync(
                    string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.DifferentCustomer"), order.CustomOrderNumber));

            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

        //refresh order status
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var canRetry = order.PaymentStatus == PaymentStatus.Pending && !differentCustomer;
        var message = await GetFailureTextAsync(state, transaction);
        var retryUrlForView = canRetry ? GetTransactionRedirectUrl(order.Id) : null;
        var progressUrlForView = GetCartUrl();
        return await RenderErrorAsync(message, retryUrlForView, progressUrlForView);
    }

    /// <summary>
    /// Handle the customer cancelling before completing payment.
    /// </summary>
    /// <param name="customerGuid">Identifies the customer the order belongs to.</param>
    /// <param name="orderGuid">Identifies the order the customer cancelled.</param>
    public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await IsPluginActiveAsync())
            throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.PaymentMethodDisabled"));

        var (customer, differentCustomer) = await GetTransactionCustomerAsync(customerGuid);

        //unknown customer
        if (customer == null)
            return await RenderErrorAsync(
                string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.UnknownCustomer"), customerGuid));

        if (_showDebugInfo)
            await LogAsync($"CancelHandler: customer guid - {customerGuid}, order guid - {orderGuid}, hijacked - {differentCustomer}");

        //get order by identifier
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        //order not found
        if (order is null || order.Deleted)
            return await HandleCancelAsync(customer, orderGuid, customerGuid);

        //order doesn't belong to the customer
        if (order.CustomerId != customer.Id)
            return Challenge();

        //not a PostFinance order. Redirect to order details page
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });

        var transactionId = ParseTransactionId(order.AuthorizationTransactionId);
        PostFinanceTransaction transaction = null;
        var state = PostFinanceTransactionState.Unknown;

        if (transactionId > 0)
        {
            try
            {
                transaction = await _paymentManager.GetTransactionAsync(transactionId, order.StoreId);
                state = _paymentManager.ResolveState(transaction);
                //sync the order with the current transaction state
                if (transaction != null)
                    await _paymentManager.CheckTransactionAsync(transaction, order);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"PostFinance Payment: error checking transaction {transactionId} while processing cancel for order {order.Id}: {exc.Message}", exc);
            }

            //if transaction landed in a terminal state, route the customer to the return handler which owns that logic
            if (IsPaidState(state))
                return RedirectToRoute(PostFinanceCheckoutDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

            //record a cancel note for the customer-initiated abort
            await _paymentManager.SaveOrderNoteAsync(
                order,
                $"PostFinance transaction {transactionId} cancelled by customer (state: {transaction?.State ?? "unknown"})",
                false,
                false);
        }

        //refresh order status
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var canRetry = order.PaymentStatus == PaymentStatus.Pending && !differentCustomer;
        var message = state is PostFinanceTransactionState.Failed or PostFinanceTransactionState.Decline
            ? await GetFailureTextAsync(state, transaction)
            : await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.Callback.CancelNotice");
        var retryUrl = canRetry ? GetTransactionRedirectUrl(order.Id) : null;
        var progressUrl = GetCartUrl();
        return await RenderErrorAsync(message, retryUrl, progressUrl);
    }

    #endregion
}
