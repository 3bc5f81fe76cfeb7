/*
 * Starts payment for the current customer's cart in the mode where the order is created only after
 * payment. No order exists yet, so state between attempts lives in a pending checkout record read
 * and saved through _paymentManager. Under a per-customer lock, the action validates the cart,
 * billing address and configuration. Then, under a second lock keyed by the pending order GUID, it
 * reuses the pending transaction or creates a new one. The answer is a redirect to the return URL,
 * lightbox URL or hosted payment page, sent as JSON for POST and as an HTTP redirect otherwise.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Messages;
using Nop.Web.Framework.Controllers;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutController : BasePaymentController
    {
        public async Task<IActionResult> StartPayment()
        {
            if (!await IsPluginActiveAsync())
            {
                // An inactive plugin throws instead of answering with JSON or an error page.
                throw new NopException("Payment method is not available.");
            }

            // POST is treated as an ajax call. Every answer below depends on this, either through
            // this flag or through RedirectToCheckout and RedirectToStartAsync.
            var isAjax = HttpMethods.IsPost(Request.Method);

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _paymentManager.LoadSettingsAsync(store.Id);
            var backToCheckout = GetCheckoutUrl();
            var backToCheckoutText = await GetBackToCheckoutTextAsync();
            // Stores in any other create-order mode do not use this action and are sent back to
            // the cart.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            {
                return RedirectToCheckout(GetCartUrl());
            }

            // Serializes start requests of one customer, so parallel requests cannot both create a
            // transaction. The lock is released when the using block ends, on every return path.
            using (await PostFinanceOrderLock.LockAsync(customer.CustomerGuid, 30000))
            {
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
                // An empty cart goes back to the cart page rather than showing an error.
                if (!cart.Any())
                {
                    return RedirectToCheckout(GetCartUrl());
                }

                if (!_paymentManager.HasCredentials(settings))
                {
                    var error = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PostFinanceCheckout.NotConfigured");
                    return await RedirectToStartAsync(error);
                }

                var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
                if (billingAddress == null)
                {
                    var error = await _localizationService.GetResourceAsync("Checkout.BillingAddress");
                    return await RedirectToStartAsync(error);
                }

                // Records this plugin as the selected payment method for the store before the
                // remaining checks, so it stays saved even when a later check fails.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

                var paymentRequired = await _orderProcessingService.IsPaymentWorkflowRequiredAsync(cart);
                if (!paymentRequired)
                {
                    var error = await _localizationService.GetResourceAsync("PostFinanceCheckout.PaymentWorkflowNotRequired");
                    return await RedirectToStartAsync(error);
                }

                // All cart validation errors are returned together. For ajax they are joined with
                // "; " into one JSON error; otherwise they are listed on an error page linking
                // back to checkout.
                var cartErrors = await _paymentManager.ValidateCartForPaymentAsync(cart, customer, store);
                if (cartErrors.Any())
                {
                    if (isAjax)
                    {
                        return ErrorJson(string.Join("; ", cartErrors));
                    }

                    return await ErrorMessage2Async(backToCheckout, backToCheckoutText, cartErrors);
                }

                try
                {
                    var pending = await _paymentManager.GetPendingCheckoutAsync(customer, store.Id);
                    if (pending != null)
                    {
                        // A pending checkout is discarded when it belongs to another store or
                        // space, or is too old. For example, with PendingCheckoutMaxAgeDays of 2,
                        // a record created three days ago has CreatedOnUtc before now minus 2 days
                        // and is dropped.
                        if (pending.StoreId != store.Id ||
                            pending.SpaceId != settings.SpaceId ||
                            pending.CreatedOnUtc < DateTime.UtcNow.AddDays(-PostFinanceCheckoutDefaults.PendingCheckoutMaxAgeDays))
                        {
                            if (_showDebugInfo)
                            {
                                await LogAsync($"Discarding pending checkout for customer {customer.Id}: candidate {pending.OrderGuid}, store {pending.StoreId}, space {pending.SpaceId}, created {pending.CreatedOnUtc:u}.");
                            }

                            pending = null;
                        }
                    }

                    // The second lock is keyed by the pending order GUID. When no pending checkout
                    // remains, the using statement receives null, which C# allows, and nothing is
                    // disposed.
                    using (pending != null ? await PostFinanceOrderLock.LockAsync(pending.OrderGuid, 30000) : null)
                    {
                        if (pending != null)
                        {
                            var pendingOrder = await _orderService.GetOrderByGuidAsync(pending.OrderGuid);
                            // If an order already exists under the pending GUID, the record is
                            // cleared and a fresh GUID is generated below, so the new transaction
                            // is not tied to that order.
                            if (pendingOrder != null)
                            {
                                if (_showDebugInfo)
                                {
                                    await LogAsync($"Discarding pending checkout for customer {customer.Id}: order {pendingOrder.Id} already exists for order GUID {pending.OrderGuid}.");
                                }

                                await _paymentManager.ClearPendingCheckoutAsync(customer, store.Id);
                                pending = null;
                            }
                            else
                            {
                                // The record is read again under the GUID lock. If another request
                                // replaced it meanwhile, it is dropped, and a new transaction with
                                // a new GUID is created instead of reusing stale data.
                                var current = await _paymentManager.GetPendingCheckoutAsync(customer, store.Id);
                                pending = current != null && current.OrderGuid == pending.OrderGuid ? current : null;
                            }
                        }

                        PostFinanceTransaction transaction = null;
                        var reused = false;

                        if (pending != null && pending.TransactionId > 0)
                        {
                            var existing = await _paymentManager.GetTransactionAsync(pending.TransactionId, store.Id);
                            var existingState = _paymentManager.ResolveState(existing);
                            // A transaction in a paid state that IsCreateModeTransaction accepts
                            // for this GUID sends the customer to the return URL for that GUID
                            // instead of starting another payment.
                            if (IsPaidState(existingState) && IsCreateModeTransaction(existing, pending.OrderGuid))
                            {
                                if (_showDebugInfo)
                                {
                                    await LogAsync($"Customer {customer.Id}: existing PostFinance transaction {existing.Id} is completing for order GUID {pending.OrderGuid}, state {existing.State}.");
                                }

                                return RedirectToCheckout(GetReturnUrl(customer.CustomerGuid, pending.OrderGuid));
                            }

                            // Reuse requires an existing Open transaction within its validity
                            // window. It also requires an unchanged integration mode, which is
                            // stored on the pending record as an int.
                            if (existing != null &&
                                existingState == PostFinanceTransactionState.Open &&
                                !_paymentManager.IsTimedOut(existing) &&
                                pending.IntegrationMode == (int)settings.IntegrationMode)
                            {
                                var (orderTotalAmount, amount, amountCurrency, _, language, _) = await _paymentManager.GetPaymentTransactionCurrencyAsync(
                                    cart,
                                    customer,
                                    store,
                                    settings.SupportMultiCurrency);

                                // The fingerprint is computed from the cart, customer, store,
                                // order total, currency code and language id. It is compared
                                // ordinally with the stored one, and a mismatch leads to a new
                                // transaction.
                                var fingerprint = await _paymentManager.ComputeCartFingerprintAsync(
                                    cart,
                                    customer,
                                    store.Id,
                                    orderTotalAmount,
                                    amountCurrency.CurrencyCode,
                                    language.Id);

                                if (string.Equals(fingerprint, pending.CartFingerprint, StringComparison.Ordinal))
                                {
                                    // Currency is compared trimmed and case-insensitively, and the
                                    // amount through AreEqual with the pending currency. The
                                    // transaction is reused only when fingerprint, currency and
                                    // amount all match.
                                    if (string.Equals(amountCurrency.CurrencyCode?.Trim(), pending.Currency, StringComparison.OrdinalIgnoreCase) &&
                                        PostFinanceAmountHelper.AreEqual(amount, pending.Amount, pending.Currency))
                                    {
                                        transaction = existing;
                                        reused = true;
                                    }
                                }
                            }
                        }

                        if (transaction == null)
                        {
                            // Keeping the pending GUID across attempts keeps the same order GUID
                            // in the return and cancel URLs. A new GUID is generated only when no
                            // pending checkout survived the checks above.
                            var stableOrderGuid = pending?.OrderGuid ?? Guid.NewGuid();
                            (transaction, pending) = await _paymentManager.CreateTransactionForCartAsync(
                                cart,
                                customer,
                                store,
                                stableOrderGuid,
                                GetReturnUrl(customer.CustomerGuid, stableOrderGuid),
                                GetCancelUrl(customer.CustomerGuid, stableOrderGuid),
                                _webHelper.GetCurrentIpAddress(),
                                pending);
                            // The pending record is saved right after creation and before the
                            // payment-method check, so the new transaction is recorded even if
                            // that check ends the request.
                            await _paymentManager.SavePendingCheckoutAsync(customer, store.Id, pending);

                            try
                            {
                                var integrationMode = settings.IntegrationMode == IntegrationMode.Lightbox
                                    ? PostFinanceCheckoutDefaults.LightboxIntegrationMode
                                    : PostFinanceCheckoutDefaults.PaymentPageIntegrationMode;
                                var availableMethods = await _paymentManager.GetTransactionPaymentMethodsAsync(transaction.Id, integrationMode, store.Id);
                                // A null list lets the flow continue. Only an empty list is logged
                                // as a warning and returned as a start error.
                                if (availableMethods is not null && !availableMethods.Any())
                                {
                                    await _logger.WarningAsync(
                                        $"PostFinance transaction {transaction.Id}, order GUID {pending.OrderGuid}, customer {customer.Id} has no available payment methods. Transaction: {transaction}, integration mode {integrationMode}.");

                                    var error = await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PostFinanceCheckout.NoAvailablePaymentMethods");
                                    return await RedirectToStartAsync(error);
                                }
                            }
                            catch (PostFinanceException e)
                            {
                                // A gateway error during the method check is only logged, and the
                                // redirect still happens.
                                await LogAsync($"Customer {customer.Id} could not verify payment methods for PostFinance transaction {transaction.Id}: {e.Message}");
                            }
                        }
                        else
                        {
                            // On reuse, only the client IP and update time change before the
                            // record is saved again.
                            pending.CustomerIp = _webHelper.GetCurrentIpAddress();
                            pending.UpdatedOnUtc = DateTime.UtcNow;
                            await _paymentManager.SavePendingCheckoutAsync(customer, store.Id, pending);
                        }

                        if (_showDebugInfo)
                        {
                            await LogAsync($"Using PostFinance transaction for customer {customer.Id}, order GUID {pending.OrderGuid}, transaction {transaction.Id}, reused {reused}, cart amount {PostFinanceAmountHelper.Format(pending.Amount, pending.Currency)}, integration {settings.IntegrationMode}, attempts {pending.PreviousAttempts}");
                        }

                        // Lightbox mode redirects to the lightbox URL for the order GUID and never
                        // asks the gateway for a payment page URL.
                        if (settings.IntegrationMode == IntegrationMode.Lightbox)
                        {
                            return RedirectToCheckout(GetLightboxUrl(pending.OrderGuid));
                        }

                        var redirectUrl = await _paymentManager.GetPaymentPageUrlAsync(transaction.Id, store.Id);
                        // A payment page URL that is not HTTPS is logged and reported as a
                        // PaymentPageError instead of being followed.
                        if (!IsHttpsUrl(redirectUrl))
                        {
                            await _logger.ErrorAsync(
                                $"PostFinance returned an unsafe payment page URL for transaction {transaction.Id}, order GUID {pending.OrderGuid}.");

                            var error = await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Payments.PostFinanceCheckout.PaymentPageError");
                            return await RedirectToStartAsync(string.Format(error, "Unsafe payment page URL"));
                        }

                        return RedirectToCheckout(redirectUrl);
                    }
                }
                catch (PostFinanceException e)
                {
                    // Gateway errors, like the generic exceptions further down, show the
                    // PaymentPageError text formatted with the exception message.
                    await _logger.ErrorAsync($"Customer {customer.Id} could not start PostFinance checkout: {e.Message}", e);
                    var error = await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Payments.PostFinanceCheckout.PaymentPageError");
                    return await RedirectToStartAsync(string.Format(error, e.Message));
                }
                catch (NopException e)
                {
                    // NopException messages are shown to the customer as they are and logged only
                    // as a warning.
                    await _logger.WarningAsync($"Customer {customer.Id} could not start PostFinance checkout: {e.Message}", e);
                    return await RedirectToStartAsync(e.Message);
                }
                catch (Exception e)
                {
                    await _logger.ErrorAsync($"Customer {customer.Id} could not start PostFinance checkout: {e.Message}", e);
                    var error = await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Payments.PostFinanceCheckout.PaymentPageError");
                    return await RedirectToStartAsync(string.Format(error, e.Message));
                }
            }
        }
    }
}
