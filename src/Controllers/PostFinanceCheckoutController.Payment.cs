/*
 * Helper members of the PostFinance checkout controller. They turn a transaction state into a
 * localized failure message, check that the payment plugin is loaded and active, and write debug
 * messages. They also collect the lightbox script and payment page URLs for a transaction, and
 * retire the current attempt of a pending checkout. The URL and cancel helpers go through the
 * payment manager, and cancellation holds a per-order lock around reading and saving the pending
 * checkout.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Html;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutController : BasePaymentController
    {
        /// <summary>
        /// Decline, Failed and Voided each map to their own resource string, and every other state
        /// falls to the Unknown resource.
        /// </summary>
        public async Task<string> GetFailureTextAsync(
            PostFinanceTransactionState state,
            PostFinanceTransaction transaction)
        {
            switch (state)
            {
                case PostFinanceTransactionState.Decline:
                    return await _localizationService.GetResourceAsync(
                        "Plugins.MelveVo.PostFinanceCheckout.Message.Decline");

                case PostFinanceTransactionState.Failed:
                    var language = await _workContext.GetWorkingLanguageAsync();
                    // A null working language gives a null culture, which is passed unchanged to
                    // GetFailureText.
                    var languageCulture = language?.LanguageCulture;
                    var message = await _localizationService.GetResourceAsync(
                        "Plugins.MelveVo.PostFinanceCheckout.Message.Failed");
                    // The resource acts as a format string with the HTML-encoded failure text as
                    // its argument. A null transaction or failure text becomes an empty argument,
                    // and Trim removes the whitespace left around it.
                    return string.Format(
                        message,
                        WebUtility.HtmlEncode(
                            transaction?.GetFailureText(languageCulture) ?? ""))
                        .Trim();

                case PostFinanceTransactionState.Voided:
                    return await _localizationService.GetResourceAsync(
                        "Plugins.MelveVo.PostFinanceCheckout.Message.Voided");

                default:
                    return await _localizationService.GetResourceAsync(
                        "Plugins.MelveVo.PostFinanceCheckout.Unknown");
            }
        }

        public async Task<bool> IsPluginActiveAsync()
        {
            // This is true only when the system name resolves to a PostFinanceCheckoutProcessor
            // that the manager reports active. A missing plugin or one of another type gives
            // false.
            return await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName)
                is PostFinanceCheckoutProcessor plugin
                && _paymentPluginManager.IsPluginActive(plugin);
        }

        public async Task LogMessageAsync(string message)
        {
            // Messages are written only when debug output is on and the logger exists, and are
            // dropped silently otherwise.
            if (_showDebugInfo && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Each URL is fetched on its own. A PostFinanceException on one is logged as a warning
        /// with the transaction id and reference and makes only that URL null. Other exception
        /// types propagate.
        /// </summary>
        private async Task<(string JavaScriptUrl, string PaymentPageUrl)> GetCheckoutUrlsAsync(
            long transactionId,
            int storeId,
            string reference)
        {
            string javaScriptUrl;

            try
            {
                javaScriptUrl = await _paymentManager.GetLightboxJavaScriptUrlAsync(transactionId, storeId);
            }
            catch (PostFinanceException exception)
            {
                await _logger.WarningAsync(
                    $"PostFinance failed to get lightbox script URL for transaction {transactionId} (reference {reference}): {exception.Message}",
                    exception);

                javaScriptUrl = null;
            }

            string paymentPageUrl;

            try
            {
                paymentPageUrl = await _paymentManager.GetPaymentPageUrlAsync(transactionId, storeId);
            }
            catch (PostFinanceException exception)
            {
                await _logger.WarningAsync(
                    $"PostFinance failed to get payment page URL for transaction {transactionId} (reference {reference}): {exception.Message}",
                    exception);

                paymentPageUrl = null;
            }

            // The payment page URL survives only if IsHttpsUrl accepts it. A null from a failed
            // fetch goes through the same check.
            if (!IsHttpsUrl(paymentPageUrl))
            {
                paymentPageUrl = null;
            }

            return (javaScriptUrl, paymentPageUrl);
        }

        private async Task CancelPendingCheckoutAsync(
            Guid orderGuid,
            Customer customer,
            int storeId,
            long transactionId)
        {
            // The wait for the order lock is bounded by 30000, and the using declaration releases
            // the lock when the method returns.
            using var _lock = await PostFinanceOrderLock.LockAsync(orderGuid, 30000);

            var pending = await _paymentManager.GetPendingCheckoutAsync(customer, storeId);

            // Only the pending checkout for this exact order and transaction is changed. A missing
            // record, one for another order or transaction, or a transaction id of zero or less
            // leaves storage untouched.
            if (pending != null &&
                pending.OrderGuid == orderGuid &&
                pending.TransactionId == transactionId &&
                transactionId > 0)
            {
                // The record is changed in memory and must be saved back, or the retired attempt
                // is lost.
                pending.PushCurrentAttempt();

                await _paymentManager.SavePendingCheckoutAsync(
                    customer,
                    storeId,
                    pending);
            }
        }
    }
}
