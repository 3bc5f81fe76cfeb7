/*
 * Builds the answers the payment actions return. These are error pages with a single link, JSON or
 * redirect answers chosen by whether the request is a POST, localized link texts, and the step
 * that sends a customer to the hosted payment page or the completed page. RenderErrorAsync and
 * RedirectToStartAsync both funnel into ReturnErrorAsync, which hands one message to
 * ErrorMessage2Async.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

public partial class PostFinanceCheckoutController : BasePaymentController
{
    // ── Error pages ────────────────────────────────────────────────────

    private async Task<IActionResult> ReturnErrorAsync(string message, string? url, string? text)
    {
        // Wraps the single message in an array, so this shares ErrorMessage2Async with the caller
        // that passes a list of cart errors.
        return await ErrorMessage2Async(url, text, new[] { message });
    }

    private async Task<IActionResult> RenderErrorAsync(string message, string? retryUrl = null, string? progressUrl = null)
    {
        // A retry link takes precedence over the progress link. For example, RenderErrorAsync(msg,
        // null, cartUrl) shows the continue-shopping text pointing at the cart. A non-empty
        // retryUrl shows the retry text and drops the cart link.
        if (!string.IsNullOrEmpty(retryUrl))
            return await ReturnErrorAsync(message, retryUrl, await GetRetryLinkTextAsync());

        return await ReturnErrorAsync(message, progressUrl, await GetContinueLinkTextAsync());
    }

    // ── Start payment answers (POST = ajax → JSON, GET → redirect or page) ──

    private IActionResult RedirectToCheckout(string url)
    {
        // POST requests receive a JSON redirect, and GET navigation receives an HTTP redirect to
        // the same URL.
        return HttpMethods.IsPost(Request.Method) ? JsonRedirect(url) : Redirect(url);
    }

    private async Task<IActionResult> RedirectToStartAsync(string error)
    {
        // POST requests get the error as a JSON object with an error property. GET requests get an
        // error page linking back to checkout.
        if (HttpMethods.IsPost(Request.Method))
            return ErrorJson(error);

        return await ReturnErrorAsync(error, GetCheckoutUrl(), await GetBackToCheckoutTextAsync());
    }

    private IActionResult ErrorJson(string message)
    {
        return Json(new { error = message });
    }

    // ── Links ──────────────────────────────────────────────────────────

    private string GetCartUrl()
    {
        return Url.RouteUrl("ShoppingCart");
    }

    private async Task<string> GetBackToCheckoutTextAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.BackToCheckout");
    }

    private async Task<string> GetRetryLinkTextAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.RetryPayment");
    }

    private async Task<string> GetContinueLinkTextAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.ContinueShopping");
    }

    // ── Order placed before payment ────────────────────────────────────

    private async Task<IActionResult> RedirectToHostedPageAsync(PostFinanceTransaction transaction, Order order)
    {
        var (javaScriptUrl, paymentPageUrl) = await GetCheckoutUrlsAsync(transaction.Id, order.StoreId, order.CustomOrderNumber);
        var settings = await _paymentManager.LoadSettingsAsync(order.StoreId);

        // The lightbox view is used only when lightbox mode is configured and the script URL is
        // HTTPS. Otherwise the flow falls back to the full payment page URL.
        if (settings.IntegrationMode == IntegrationMode.Lightbox && IsHttpsUrl(javaScriptUrl))
        {
            var model = new LightboxModel
            {
                OrderId = order.Id,
                CustomOrderNumber = order.CustomOrderNumber,
                Reference = transaction.MerchantReference,
                TransactionId = transaction.Id,
                JavaScriptUrl = javaScriptUrl,
                PaymentPageUrl = paymentPageUrl,
                OrderDetailsUrl = Url.RouteUrl("OrderDetails", new { orderId = order.Id }),
                AutoStart = true
            };

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Lightbox");
            return View(viewPath, model);
        }

        if (paymentPageUrl != null)
            return Redirect(paymentPageUrl);

        // With neither URL usable, the failure is logged, and the ProcessingError text is
        // formatted with a fixed reason and linked to the cart.
        await _logger.ErrorAsync($"PostFinance: hosted page resolution failed for transaction {transaction.Id}, " +
            $"order #{order.Id}, no JavaScriptUrl or PaymentPageUrl.");
        var processingError = await _localizationService.GetResourceAsync("Errors.ProcessingError");
        return await RenderErrorAsync(string.Format(processingError, "no URL returned"), null, GetCartUrl());
    }

    private async Task<IActionResult> RedirectToOrderConfirmationAsync(Order order, PostFinanceTransaction? transaction)
    {
        // The order is reconciled only when a transaction is supplied. RedirectHandler passes null
        // when the order was already created after an earlier payment.
        if (transaction != null)
            await _paymentManager.CheckTransactionAsync(transaction, order);

        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
    }
}
