/*
 * Links provider transaction ids to nopCommerce orders and keeps one pending checkout per customer
 * and store. A transaction belongs to an order when it matches the order's
 * AuthorizationTransactionId or a recorded previous attempt. FindActivePreviousAttemptAsync asks
 * the provider about each previous attempt and restores the first paid or still-open one through
 * RestoreAttemptAsync, which runs the confirmation under the per-order lock. Pending checkouts are
 * stored as JSON in a customer generic attribute, which the get, save and clear methods read,
 * overwrite and delete. ComputeCartFingerprintAsync condenses the cart and the checkout choices
 * into one string that callers compare later. ValidateCartForPaymentAsync gathers the warnings to
 * show before payment starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Verification of PostFinance ids, restoring a cart attempt, pending-checkout recovery and creating nopCommerce orders for
/// settled transactions.
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <inheritdoc />
    public virtual async Task<bool> IsTransactionOfOrderAsync(Order order, long transactionId)
    {
        // Ids of zero or below count as absent, so they never match an order.
        if (order == null || transactionId <= 0)
            return false;

        // The current authorization id is checked first, so the stored previous attempts are only
        // loaded when it does not match.
        if (HasInt64Value(order.AuthorizationTransactionId, transactionId))
            return true;

        var attempts = await GetPreviousTransactionAttemptsAsync(order);
        return attempts.Any(a => a.TransactionId == transactionId);
    }

    /// <inheritdoc />
    public virtual async Task<bool> RestoreAttemptAsync(Order order, long transactionId)
    {
        if (order == null || transactionId <= 0)
            return false;

        // The lock is keyed by OrderGuid, so two confirmations of the same order never run
        // ProcessPaymentConfirmationAsync at the same time; refunds take the same lock.
        using (await PostFinanceOrderLock.LockAsync(order.OrderGuid, 30000))
        {
            return await ProcessPaymentConfirmationAsync(order, transactionId);
        }
    }

    /// <inheritdoc />
    public virtual async Task<PostFinanceTransaction> FindActivePreviousAttemptAsync(Order order, bool includeOpen = true)
    {
        if (order == null)
            return null;

        // The order is reloaded so the status test sees the stored value rather than the caller's
        // instance, and only orders still Pending are searched.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (order == null || order.PaymentStatus != PaymentStatus.Pending)
            return null;

        var attempts = await GetPreviousTransactionAttemptsAsync(order);
        // Attempts are tried in the order GetPreviousTransactionAttemptsAsync returns them, and
        // the first reusable one wins; the provider is not asked about any later attempt.
        foreach (var attempt in attempts)
        {
            PostFinanceTransaction transaction;
            try
            {
                transaction = await GetTransactionAsync(attempt.TransactionId, order.StoreId);
            }
            catch (Exception ex)
            {
                // A provider error on one attempt is logged and skipped, so the remaining attempts
                // are still checked.
                await _logger.WarningAsync($"Previous transaction {attempt.TransactionId} of order {order.Id} could not be tested: {ex.Message}", ex, null);
                continue;
            }

            if (transaction == null)
                continue;

            var state = ResolveState(transaction);
            // A paid state is always reusable. An Open transaction counts only when includeOpen is
            // true and it has not timed out, so with includeOpen false an Open attempt is passed
            // over.
            var reusable = IsSuccessfullyPaidState(state) || (includeOpen && state == PostFinanceTransactionState.Open && !IsTimedOut(transaction));
            if (reusable)
            {
                // The attempt is restored onto the order before it is returned, and the bool
                // result of the restore is not inspected.
                await RestoreAttemptAsync(order, attempt.TransactionId);
                return transaction;
            }
        }

        return null;
    }

    /// <inheritdoc />
    public virtual async Task<PostFinancePendingCheckout> GetPendingCheckoutAsync(Customer customer, int storeId)
    {
        if (customer == null)
            return null;

        // Only the first matching row is read; SavePendingCheckoutAsync deletes any further rows.
        var value = (await GetPendingCheckoutAttributesAsync(customer.Id, storeId)).FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            var pending = JsonConvert.DeserializeObject<PostFinancePendingCheckout>(value);
            // A payload whose OrderGuid is Guid.Empty is treated as no pending checkout.
            return pending != null && pending.OrderGuid != Guid.Empty ? pending : null;
        }
        catch (Exception ex)
        {
            // Malformed JSON is logged and reported as no pending checkout instead of being thrown
            // to the caller.
            await _logger.WarningAsync($"Invalid PostFinance pending checkout for customer {customer.Id}, store {storeId}: {ex.Message}");
            return null;
        }
    }

    /// <inheritdoc />
    public virtual async Task SavePendingCheckoutAsync(Customer customer, int storeId, PostFinancePendingCheckout pending)
    {
        // A null customer throws here, while the get and clear methods just return.
        if (customer == null)
            throw new ArgumentNullException(nameof(customer));

        // Saving null means clearing, so callers do not need a separate branch.
        if (pending == null)
        {
            await ClearPendingCheckoutAsync(customer, storeId);
            return;
        }

        // Null members are left out of the JSON, and on reading they stay at their defaults.
        var value = JsonConvert.SerializeObject(pending, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        var rows = await GetPendingCheckoutAttributesAsync(customer.Id, storeId);
        var attribute = rows.FirstOrDefault();

        // With no row yet, a new customer attribute is inserted for this store, and no duplicates
        // need handling.
        if (attribute == null)
        {
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = customer.Id,
                KeyGroup = typeof(Customer).Name,
                Key = PostFinanceCheckoutDefaults.PendingCheckoutAttribute,
                Value = value,
                StoreId = storeId,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            }, true);
            return;
        }

        // The first row is updated in place and every further row returned for this customer and
        // store is deleted afterwards, so at most one row is left.
        attribute.Value = value;
        attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
        await _genericAttributeRepository.UpdateAsync(attribute, true);

        foreach (var duplicate in rows.Skip(1))
            await _genericAttributeRepository.DeleteAsync(duplicate, true);
    }

    /// <inheritdoc />
    public virtual async Task ClearPendingCheckoutAsync(Customer customer, int storeId)
    {
        if (customer == null)
            return;

        // Every matching row is deleted, duplicates included.
        foreach (var genericAttribute in await GetPendingCheckoutAttributesAsync(customer.Id, storeId))
            await _genericAttributeRepository.DeleteAsync(genericAttribute, true);
    }

    /// <inheritdoc />
    public virtual async Task<string> ComputeCartFingerprintAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId, decimal orderTotal, string currencyCode, int languageId)
    {
        // Collects the customer choices that go into the fingerprint: checkout attributes,
        // shipping option, pickup point, coupon and gift card codes, and the reward points flag.
        // Coupon and gift card codes are read without a store id; the other values are read per
        // store.
        var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
        var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
        var pickupPoint = await GetSelectedPickupPointAsync(customer, storeId);
        var discountCodes = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute);
        var giftCardCodes = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.GiftCardCouponCodesAttribute);
        var useRewardPoints = await _genericAttributeService.GetAttributeAsync<bool>(customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);

        // A null cart is fingerprinted as an empty one. Shipping and pickup are reduced to name
        // and system name joined by "|", for example a shipping option "Ground" from method "X"
        // becomes "Ground|X". A missing billing or shipping address becomes 0.
        return PostFinanceCartFingerprint.Compute(
            (cart ?? new List<ShoppingCartItem>()).Select(i => (
                i.Id, i.ProductId, i.Quantity, i.AttributesXml, i.CustomerEnteredPrice, i.RentalStartDateUtc, i.RentalEndDateUtc)),
            checkoutAttributesXml,
            shippingOption == null ? null : $"{shippingOption.Name}|{shippingOption.ShippingRateComputationMethodSystemName}",
            pickupPoint == null ? null : $"{pickupPoint.Name}|{pickupPoint.ProviderSystemName}",
            discountCodes,
            giftCardCodes,
            useRewardPoints,
            customer.BillingAddressId ?? 0,
            customer.ShippingAddressId ?? 0,
            orderTotal,
            currencyCode,
            languageId);
    }

    /// <inheritdoc />
    public virtual async Task<IList<string>> ValidateCartForPaymentAsync(IList<ShoppingCartItem> cart, Customer customer, Store store)
    {
        var warnings = new List<string>();

        // An empty cart returns only the empty-cart message, and no other check runs.
        if (cart == null || !cart.Any())
        {
            warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.Empty"));
            return warnings;
        }

        if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
            warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.CannotProcessMoreThanOneRecurringItem"));

        var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
        // Runs the general cart checks with the customer's checkout attributes for this store.
        foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true))
            warnings.Add(warning);

        // Each item is checked on its own with the full set of item checks. Items whose product no
        // longer loads are skipped without a warning.
        foreach (var cartItem in cart)
        {
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
            if (product == null)
                continue;

            foreach (var stockWarning in await _shoppingCartService.GetShoppingCartItemWarningsAsync(
                         customer,
                         cartItem.ShoppingCartType,
                         product,
                         store.Id,
                         cartItem.AttributesXml,
                         cartItem.CustomerEnteredPrice,
                         cartItem.RentalStartDateUtc,
                         cartItem.RentalEndDateUtc,
                         cartItem.Quantity,
                         false,
                         cartItem.Id,
                         true,
                         true,
                         true,
                         true,
                         true))
                warnings.Add(stockWarning);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // The minimum amounts are set in the primary store currency, so they are converted to the
        // working currency before they are formatted into the message.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            warnings.Add(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderSubtotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            warnings.Add(string.Format(await _localizationService.GetResourceAsync("Checkout.MinOrderTotalAmount"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
        }

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // A missing billing address, or one without a valid email, adds the wrong-email warning.
        if (billingAddress == null || !CommonHelper.IsValidEmail(billingAddress.Email))
            warnings.Add(await _localizationService.GetResourceAsync("Common.WrongEmail"));

        // Blank and repeated messages are dropped, so a text produced by several checks appears
        // once.
        return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
    }
}
