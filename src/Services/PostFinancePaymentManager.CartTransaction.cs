/*
 * Creates a PostFinance transaction for a cart before any nopCommerce order exists, and returns it
 * together with a pending checkout record for the caller to store. CreateTransactionForCartAsync
 * validates its inputs, stores the selected payment method and computes the amount and currency.
 * It then gathers addresses and an e-mail, builds a request with either the cart's lines or one
 * total line, and tags the request with the order GUID in its metadata. It checks PostFinance's
 * returned amount against the requested one. Finally it builds the pending record, carrying over
 * the history of a replaced attempt. The remaining methods are thin store-scoped reads of
 * transactions, payment page and lightbox URLs, payment methods and refunds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    public partial class PostFinancePaymentManager:IPostFinancePaymentManager
    {
        #region Methods

        /// <summary>
        /// Throws on a null customer or store, an empty order GUID, an empty cart, a non-positive
        /// total, an unusable response or an amount mismatch; the pending record is only returned,
        /// never saved here.
        /// </summary>
        public virtual async Task<(PostFinanceTransaction Transaction, Domain.PostFinancePendingCheckout Pending)> CreateTransactionForCartAsync(
           IList<ShoppingCartItem> cart, Customer customer, Store store, Guid orderGuid,
           string successUrl, string failedUrl, string? customerIp,
           Domain.PostFinancePendingCheckout? replaced)
        {
            #region Validation

            if (customer is null)
            {
                throw new ArgumentNullException(nameof(customer));
            }

            if (store is null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (orderGuid == Guid.Empty)
            {
                throw new ArgumentException("A transaction needs the order GUID as its merchant reference.",
                   nameof(orderGuid));
            }

            if (cart is null || !cart.Any())
            {
                // The empty-cart message comes from a localized resource so the shopper sees it in
                // their language.
                throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.PostFinanceCheckout.EmptyCart"));
            }

            #endregion

            // Settings are loaded per store, so multi-currency, order lines and addresses follow
            // the store's configuration.
            var settings = await LoadSettingsAsync(store.Id);

            //remember the choice
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
               PluginLog.SystemName, store.Id);

            // cart totals -> the authorization amount
            var (orderTotal, amount, transactionCurrency, rate, language, customerCurrency) = await GetPaymentTransactionCurrencyAsync(cart, customer, store, settings.SupportMultiCurrency);
            // The code is normalized once, e.g. " chf" becomes "CHF", and that form is used for
            // the request, comparisons and the pending record.
            var currencyCode                                                         = transactionCurrency.CurrencyCode.Trim().ToUpperInvariant();

            // A zero or negative total is rejected before any request is built.
            if (amount <= decimal.Zero)
            {
                throw new NopException($"Cannot process the order (cart total {FormatAmount(amount, currencyCode)}).");
            }

            // addresses: the shipping address is only sent when the cart needs one
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            // A selected pickup point means no delivery, so the shipping address is skipped even
            // if the cart has shippable items.
            var needsShipping  = await GetSelectedPickupPointAsync(customer, store.Id) is null
                                     && await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

            var shippingAddress = needsShipping ? await _customerService.GetCustomerShippingAddressAsync(customer) : null;

            // e-mail - prefer the billing address
            string? email = null;

            // Only a valid address is used; the billing e-mail wins over the account e-mail.
            if (CommonHelper.IsValidEmail(billingAddress?.Email))
            {
                email = billingAddress!.Email!.Trim();
            }
            else if (CommonHelper.IsValidEmail(customer.Email))
            {
                email = customer.Email.Trim();
            }

            //an over-long address would fail PostFinance's validation, so such an e-mail is simply not sent
            if (email != null && email.Length > PostFinanceCheckoutDefaults.EmailMaxLength)
            {
                // Dropping the e-mail leaves CustomerEmailAddress null rather than sending a
                // truncated address.
                email = null;
            }

            //a short reference derived from the order GUID
            var reference = orderGuid.ToString("N").Substring(0, 8).ToUpperInvariant();
            // Allowed payment method configuration ids are parsed from the settings and passed to
            // the request factory.
            var allowed   = ParseIdList(settings.AllowedPaymentMethodConfigurationIds);

            // The request starts from the store settings and is filled in below.
            var request = CreateTransactionRequest(settings, allowed);

            //the line items: the cart itself, or a single line with the total
            request.LineItems = settings.SendOrderLines
                ? await BuildLineItemsAsync(cart, customer, store.Id, language.Id, rate, amount, currencyCode)
                : BuildSingleCartLine(reference, amount, currencyCode);
            // Currency and language of the request follow the computed transaction currency and
            // the shopper's language culture.
            request.Currency = currencyCode;
            request.Language = PostFinanceLanguageHelper.Map(language.LanguageCulture);

            request.MerchantReference = BuildMerchantReference(settings, reference);
            // The invoice reference is the bare short reference, reduced to ASCII and capped at
            // the merchant reference length.
            request.InvoiceMerchantReference = PostFinanceAmountHelper.SanitizeAscii(reference, PostFinanceCheckoutDefaults.MerchantReferenceMaxLength);

            // Invariant culture keeps the customer id free of culture-specific digit grouping.
            request.CustomerId             = customer.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.CustomerEmailAddress   = email;
            // Addresses are sent only when the setting allows it; the shipping address is null
            // whenever shipping is not needed.
            request.BillingAddress         = settings.SendAddresses ? await CreateAddressAsync(billingAddress)  : null;
            request.ShippingAddress        = settings.SendAddresses ? await CreateAddressAsync(shippingAddress) : null;
            request.SuccessUrl             = successUrl;
            request.FailedUrl              = failedUrl;
            // The metadata carries the order GUID, store and customer GUID so a later webhook or
            // return can find the checkout; the mode marks that the order is created later.
            request.MetaData               = new Dictionary<string, string>
            {
                [PostFinanceCheckoutDefaults.MetadataOrderGuid]     = orderGuid.ToString(),
                [PostFinanceCheckoutDefaults.MetadataOrderId]       = "0",                    // No order exists yet at checkout time.
                [PostFinanceCheckoutDefaults.MetadataStoreId]       = store.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [PostFinanceCheckoutDefaults.MetadataCustomerGuid]  = customer.CustomerGuid.ToString(),
                [PostFinanceCheckoutDefaults.MetadataPlugin]        = $"{PluginLog.SystemName} {PluginLog.ReleaseVersion}",
                [PostFinanceCheckoutDefaults.MetadataCreateOrderMode] = "deferred"
            };
            //Pass shipping method as the checkout selection, sanitised and truncated.
            request.ShippingMethod = PostFinanceAmountHelper.SanitizeAscii(PostFinanceAmountHelper.Truncate(await GetSelectedShippingNameAsync(customer, store.Id), PostFinanceCheckoutDefaults.ShippingMethodMaxLength), PostFinanceCheckoutDefaults.ShippingMethodMaxLength);

            if (_showDebugInfo)
            {
                // The authentication key is masked before logging; the line item sum is logged
                // next to the authorization amount so differences show up.
                await LogDebugAsync($"Creating transaction for cart: customer {customer.Id}, order guid {orderGuid}, cart total {orderTotal}, authorization {FormatAmount(amount, currencyCode)} (rate {rate}), line items {request.LineItems.Count} summing {FormatAmount(PostFinanceLineItemBuilder.Sum(request.LineItems), currencyCode)}, completion {request.CompletionBehavior}, strategy {request.EnvironmentSelectionStrategy}, language {request.Language}, space {settings.SpaceId}, user {settings.ApplicationUserId}, key {PostFinanceJwtHelper.MaskKey(settings.AuthenticationKey)}, methods [{string.Join(", ", allowed)}], replacing transaction {replaced?.TransactionId}");
            }

            //create the transaction; the factory supplies the single-line items to fall back to
            var transaction = await CreateTransactionAsync(request, settings, $"order guid {reference}", () => BuildSingleCartLine(reference, amount, currencyCode));

            //defensive: an incomplete response would build a pending record nothing could ever match - fail
            //loudly at checkout instead of silently
            if (transaction is not { Id: > 0 })
            {
                // Without an id no pending record could ever be matched, so the checkout fails
                // here.
                throw new PostFinanceException($"PostFinance returned an unusable transaction (missing id) when creating order guid {reference}.", null);
            }

            // A transaction may be returned without its authorization amount / line items, so fall back to ours.
            var returnedAmount = transaction.AuthorizationAmount > decimal.Zero ? transaction.AuthorizationAmount : transaction.LineItems?.Sum(l => l.AmountIncludingTax) ?? decimal.Zero;
            // A blank returned currency falls back to the requested code; otherwise it is
            // normalized the same way.
            var returnedCurrency = string.IsNullOrWhiteSpace(transaction.Currency) ? currencyCode : transaction.Currency!.Trim().ToUpperInvariant();

            // A positive returned amount or a different currency that does not match the request
            // is logged as an error and thrown, so no pending record is built for that
            // transaction.
            if (returnedAmount > decimal.Zero && (!PostFinanceAmountHelper.AreEqual(returnedAmount, amount, currencyCode) || !string.Equals(returnedCurrency, currencyCode, StringComparison.OrdinalIgnoreCase)))
            {
                var message = $"PostFinance returned an authorization amount that does not match the requested cart total (transaction {transaction.Id}, returned {FormatAmount(returnedAmount, returnedCurrency)}, customer {customer.Id}, guid {reference}, expected {FormatAmount(amount, currencyCode)}).";
                // The error is written to the log before the exception is thrown.
                await _logger.ErrorAsync(message);
                throw new NopException(message);
            }

            // With no returned amount the pending record below falls back to the requested amount.
            if (returnedAmount <= decimal.Zero)
            {
                //no authorized ceiling to confirm against
                await LogDebugAsync($"Transaction {transaction.Id} returned no authorization amount or line items; the nop-side authorization check will fail closed for it.");
            }

            // Keep the replaced transaction's attempt history.
            var previousAttempts = "";

            if (replaced is not null)
            {
                // The replaced attempt is pushed into the history only when it had a transaction
                // and that transaction differs from the new one, so reusing the same transaction
                // adds no duplicate entry.
                if (replaced.TransactionId > 0 && replaced.TransactionId != transaction.Id)
                {
                    replaced.PushCurrentAttempt();
                }

                // The history is read after the push, so it includes the attempt just pushed.
                previousAttempts = replaced.PreviousAttempts ?? "";
            }

            // One timestamp serves both fields so a new record has equal created and updated
            // times.
            var now = DateTime.UtcNow;
            // CreatedOnUtc keeps the replaced record's creation time, so the checkout's age counts
            // from its first attempt.
            var pending = new Domain.PostFinancePendingCheckout
            {
                OrderGuid           = orderGuid,
                TransactionId       = transaction.Id,
                SpaceId             = settings.SpaceId,
                StoreId             = store.Id,
                // The amount PostFinance returned, else what was requested.
                Amount              = returnedAmount > decimal.Zero ? returnedAmount : amount,
                Currency            = returnedCurrency,
                Rate                = rate,
                OrderTotal          = orderTotal,
                CartFingerprint     = await ComputeCartFingerprintAsync(cart, customer, store.Id, orderTotal, currencyCode, language.Id),
                LanguageId          = language.Id,
                CurrencyId          = customerCurrency.Id,
                CustomerIp          = customerIp,
                IntegrationMode     = (int)settings.IntegrationMode,
                MerchantReference   = request.MerchantReference,
                CreatedOnUtc        = replaced is not null && replaced.CreatedOnUtc > DateTime.MinValue ? replaced.CreatedOnUtc : now,
                UpdatedOnUtc        = now,
                PreviousAttempts    = previousAttempts
            };

            // The caller persists the pending record.
            return (transaction, pending);
        }

        /// <summary>
        /// Gets one transaction from PostFinance.
        /// Null when PostFinance has no such transaction (404); server and network errors throw.
        /// </summary>
        public virtual async Task<PostFinanceTransaction?> GetTransactionAsync(long transactionId, int storeId)
        {
            // A non-positive id returns null without calling PostFinance.
            if (transactionId <= 0)
            {
                return null;
            }

            var settings = await LoadSettingsAsync(storeId);

            try
            {
                return await _apiClient.GetTransactionAsync(transactionId, settings);
            }
            catch (PostFinanceException ex) when (ex.IsNotFound)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"PostFinance reports no such transaction {transactionId} (store {storeId}, space {settings.SpaceId}): {ex.Message}");
                }

                return null;
            }
        }

        /// <summary>
        /// Fetches the PostFinance-hosted payment page URL for a transaction (payment page / iframe mode).
        /// </summary>
        public virtual async Task<string?> GetPaymentPageUrlAsync(long transactionId, int storeId)
            => await _apiClient.GetPaymentPageUrlAsync(transactionId, await LoadSettingsAsync(storeId));

        /// <summary>
        /// Fetches the lightbox JavaScript URL for a transaction (lightbox mode).
        /// </summary>
        public virtual async Task<string?> GetLightboxJavaScriptUrlAsync(long transactionId, int storeId)
            => await _apiClient.GetLightboxJavaScriptUrlAsync(transactionId, await LoadSettingsAsync(storeId));

        /// <summary>
        /// Fetches the payment method configurations available for a transaction (storefront buttons).
        /// </summary>
        public virtual async Task<IList<PostFinancePaymentMethodConfiguration>> GetTransactionPaymentMethodsAsync(
           long transactionId, string? integrationMode, int storeId)
            => await _apiClient.GetTransactionPaymentMethodsAsync(transactionId, integrationMode, await LoadSettingsAsync(storeId));

        /// <summary>
        /// Gets a refund (status and failure reason).
        /// </summary>
        public virtual async Task<PostFinanceRefund?> GetRefundAsync(long refundId, int storeId)
        {
            // Refunds follow the same pattern: a non-positive id or a not-found response gives
            // null, other errors propagate.
            if (refundId <= 0)
            {
                return null;
            }

            var settings = await LoadSettingsAsync(storeId);

            try
            {
                return await _apiClient.GetRefundAsync(refundId, settings);
            }
            catch (PostFinanceException ex) when (ex.IsNotFound)
            {
                if (_showDebugInfo)
                {
                    await LogDebugAsync($"PostFinance reports no such refund {refundId} (store {storeId}): {ex.Message}");
                }

                return null;
            }
        }
        #endregion
    }
}
