/*
 * Handles a GET request that shows an embedded payment page for the current customer's pending
 * checkout. It checks that the plugin is active, loads the pending checkout saved for this
 * customer and store, fetches the remote transaction, and then chooses one outcome: the order
 * details page, the return handler, an error page, the lightbox view, or a redirect to the full
 * payment page. Every error goes through ReturnErrorAsync with a link and text leading back to
 * checkout, so these are worked out before any checks. Services and settings come from fields of
 * the partial controller class.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    /// <summary>
    /// Controller for PostFinance Checkout Payment Plugin
    /// </summary>
    public partial class PostFinanceCheckoutController : BasePaymentController
    {
        #region Methods

        /// <summary>
        /// Renders the lightbox payment page for the current customer's pending checkout.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Lightbox(Guid orderGuid)
        {
            // An inactive plugin raises an exception instead of returning an error page.
            if (!await IsPluginActiveAsync())
                throw new NopException("PostFinance Checkout plugin not active.");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var backToCheckout = GetCheckoutUrl();
            var backToCheckoutText = await GetBackToCheckoutTextAsync();

            // The pending checkout is used only if it exists, matches the requested order guid and
            // has a positive transaction id. A pending checkout for another order, or one with
            // TransactionId 0, falls through to the order lookup.
            var pending = await _paymentManager.GetPendingCheckoutAsync(customer, store.Id);
            if (pending == null || pending.OrderGuid != orderGuid || pending.TransactionId <= 0)
            {
                var order = await _orderService.GetOrderByGuidAsync(orderGuid);
                // An existing order that is not deleted and belongs to this customer goes to its
                // details page. Another customer's order gets the not-found error, so this path
                // never shows that order.
                if (order != null && !order.Deleted && order.CustomerId == customer.Id)
                    return RedirectToRoute("OrderDetails", new { orderId = order.Id });

                var notFoundMessage = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Lightbox.PageNotFound");
                return await ReturnErrorAsync(notFoundMessage, backToCheckout, backToCheckoutText);
            }

            try
            {
                var transaction = await _paymentManager.GetTransactionAsync(pending.TransactionId, store.Id);
                var state = _paymentManager.ResolveState(transaction);

                if (transaction == null)
                {
                    var notFoundMessage = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Lightbox.PageNotFound");
                    return await ReturnErrorAsync(notFoundMessage, backToCheckout, backToCheckoutText);
                }

                // States that IsPaidState accepts go to the return handler route, which gets both
                // the customer and order guids.
                if (IsPaidState(state))
                {
                    return RedirectToRoute(PostFinanceCheckoutDefaults.ReturnHandlerRoute,
                        new { customerGuid = customer.CustomerGuid, orderGuid = orderGuid });
                }

                // Only an Open transaction that IsTimedOut does not reject goes on to the
                // lightbox. Any other state, or an Open one past its timeout, ends on an error
                // page.
                if (state != PostFinanceTransactionState.Open || _paymentManager.IsTimedOut(transaction))
                {
                    string message;
                    // An Open but timed-out transaction, or an Unknown state, shows the not-found
                    // text. Every other state gets failure text built from that state and the
                    // transaction.
                    if (state == PostFinanceTransactionState.Open || state == PostFinanceTransactionState.Unknown)
                        message = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Lightbox.PageNotFound");
                    else
                        message = await GetFailureTextAsync(state, transaction);

                    return await ReturnErrorAsync(message, backToCheckout, backToCheckoutText);
                }

                // Both URLs come back from one call: the script URL for the lightbox and the
                // payment page URL as a fallback.
                var (javaScriptUrl, paymentPageUrl) = await GetCheckoutUrlsAsync(
                    transaction.Id, store.Id,
                    pending.MerchantReference);

                // The view is rendered only when the script URL passes IsHttpsUrl; otherwise the
                // code falls through to the redirect below.
                if (IsHttpsUrl(javaScriptUrl))
                {
                    if (_showDebugInfo)
                    {
                        await LogAsync($"Showing Lightbox page for customer id {customer.Id} order {orderGuid} " +
                            $"transaction {transaction.Id}, JavaScriptUrl = {javaScriptUrl}");
                    }

                    // OrderId is left at 0 and the payment is identified by the merchant reference
                    // and the transaction id. AutoStart makes the view open the lightbox by
                    // itself.
                    var model = new LightboxModel
                    {
                        OrderId = 0,
                        Reference = pending.MerchantReference,
                        TransactionId = transaction.Id,
                        JavaScriptUrl = javaScriptUrl,
                        PaymentPageUrl = paymentPageUrl,
                        BackUrl = backToCheckout,
                        BackText = backToCheckoutText,
                        AutoStart = true
                    };

                    var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Lightbox");
                    return View(viewPath, model);
                }

                // Without a usable script URL, a non-null payment page URL sends the browser to
                // the full payment page instead.
                if (paymentPageUrl != null)
                    return Redirect(paymentPageUrl);

                await _logger.ErrorAsync($"PostFinance: Lightbox resolution failed for transaction {transaction.Id}, " +
                    $"order {orderGuid}, no JavaScriptUrl or PaymentPageUrl.");
                var processingError = await _localizationService.GetResourceAsync("Errors.ProcessingError");
                // The localized processing error is a format string, filled here with a fixed
                // reason.
                return await ReturnErrorAsync(string.Format(processingError, "no URL returned"), backToCheckout, backToCheckoutText);
            }
            catch (PostFinanceException ex)
            {
                // Errors raised as PostFinanceException are shown with the processing-error text
                // and their message.
                await _logger.ErrorAsync($"PostFinance: Error entering Lightbox page for order {orderGuid}, error: {ex.Message}", ex);
                var processingError = await _localizationService.GetResourceAsync("Errors.ProcessingError");
                return await ReturnErrorAsync(string.Format(processingError, ex.Message), backToCheckout, backToCheckoutText);
            }
            catch (Exception ex)
            {
                // Any other exception is also logged with its details but shown with the
                // payment-failure text.
                await _logger.ErrorAsync($"PostFinance: Error entering Lightbox page for order {orderGuid}, error: {ex.Message}", ex);
                var error = await _localizationService.GetResourceAsync("Plugins.Payments.PostFinanceCheckout.Payment.Fail");
                return await ReturnErrorAsync(string.Format(error, ex.Message), backToCheckout, backToCheckoutText);
            }
        }

        #endregion
    }
}
