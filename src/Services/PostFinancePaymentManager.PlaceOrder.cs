/*
 * Turns a checkout transaction into a nopCommerce order. It loads the customer's current cart and
 * recomputes the total and the fingerprint to see whether the cart differs from the one the
 * transaction was created for. It then places the order under the pending checkout's OrderGuid
 * inside a PostFinanceCreateOrderScope. After that it flags the order, copies the saved IP,
 * records the payment through RecordCartChangedPaymentAsync and clears the pending checkout.
 * Failures in the guarded steps come back as a null order with warnings instead of exceptions.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager
{
    public async Task<(Order Order, IList<string> Warnings)> CreateOrderFromCheckoutTransactionAsync(
        PostFinancePendingCheckout pending,
        PostFinanceTransaction transaction,
        Customer customer,
        Nop.Core.Domain.Stores.Store store,
        string source)
    {
        var warnings = new List<string>();
        // When the transaction is not among the pending attempts, a tuple with only its id and
        // null amount, currency and rate is used. RecordCartChangedPaymentAsync then falls back to
        // the transaction's own amount and currency and a rate of 1.
        var attempt = pending.FindAttempt(transaction.Id) ?? (transaction.Id, default(decimal?), null, default(decimal?));
        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, pending.StoreId);

        // Without cart items there is nothing to place, so no order is created and only the
        // warning is returned.
        if (!shoppingCart.Any())
        {
            warnings.Add(await _localizationService.GetResourceAsync(PostFinanceCheckoutDefaults.EmptyCartWarningResource));
            return (null, warnings);
        }

        // Sets this plugin as the customer's selected payment method for the store before the
        // order is placed.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, pending.StoreId);

        PostFinanceCheckoutSettings settings;
        decimal orderTotal;
        Nop.Core.Domain.Directory.Currency currency;
        Nop.Core.Domain.Localization.Language activeLanguage;
        bool versionChanged;
        try
        {
            settings = await LoadSettingsAsync(pending.StoreId);
            (orderTotal, _, currency, _, activeLanguage, _) = await GetPaymentTransactionCurrencyAsync(shoppingCart, customer, store, settings.SupportMultiCurrency);
            var currentFingerprint = await ComputeCartFingerprintAsync(
                shoppingCart,
                customer,
                pending.StoreId,
                orderTotal,
                currency.CurrencyCode,
                activeLanguage.Id);
            // The strings are compared ordinally, so any difference marks the cart as changed. The
            // flag only changes the order notes; it does not stop the order.
            versionChanged = !string.Equals(currentFingerprint, pending.CartFingerprint, StringComparison.Ordinal);
        }
        catch (NopException ex)
        {
            // Only NopException from loading settings, resolving the currency or building the
            // fingerprint becomes a warning; other exceptions propagate.
            warnings.Add(ex.Message);
            return (null, warnings);
        }

        // The pending OrderGuid is reused, so the placed order carries the same guid as the
        // pending checkout and the lock keyed on it.
        var request = new ProcessPaymentRequest
        {
            StoreId = pending.StoreId,
            CustomerId = customer.Id,
            PaymentMethodSystemName = PluginLog.SystemName,
            OrderGuid = pending.OrderGuid
        };

        if (!string.IsNullOrWhiteSpace(pending.MerchantReference))
        {
            var customValueName = await _localizationService.GetResourceAsync(PostFinanceCheckoutDefaults.PaymentReferenceCustomValueResource);
            // If the resource is blank or comes back as its own key, a fixed English label is used
            // instead.
            if (string.IsNullOrWhiteSpace(customValueName) || customValueName.Equals(PostFinanceCheckoutDefaults.PaymentReferenceCustomValueResource, StringComparison.OrdinalIgnoreCase))
                customValueName = "PostFinance Transaction Id";

            request.CustomValues.Add(new CustomValue(
                customValueName,
                pending.MerchantReference,
                CustomValueDisplayLocation.Receipt,
                false,
                null));
        }

        PlaceOrderResult result;
        try
        {
            // The scope gets the guid and the transaction id for the duration of PlaceOrderAsync
            // and is disposed as soon as that call ends.
            using (PostFinanceCreateOrderScope.Begin(pending.OrderGuid, transaction.Id))
                result = await _orderProcessingService.PlaceOrderAsync(request);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one.
            warnings.Add(string.Format(await _localizationService.GetResourceAsync(PostFinanceCheckoutDefaults.OrderCreateFailedResource), ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            return (null, warnings);
        }

        // A failed or empty result adds a generic message first and then each error the result
        // reports.
        if (result == null || !result.Success || result.PlacedOrder == null)
        {
            warnings.Add(await _localizationService.GetResourceAsync(PostFinanceCheckoutDefaults.OrderCreateFailedSimpleResource));
            foreach (var error in result?.Errors ?? new List<string>())
                warnings.Add(error);
            return (null, warnings);
        }

        // The order is reloaded by id rather than using the PlacedOrder instance from the result.
        var order = await _orderService.GetOrderByIdAsync(result.PlacedOrder.Id);

        await _genericAttributeService.SaveAttributeAsync(
            order,
            PostFinanceCheckoutDefaults.CreatedAfterPaymentAttribute,
            true);

        // The IP saved in the pending checkout replaces the order's IP only when it is set and
        // differs, so no update is made when they are equal.
        if (!string.IsNullOrWhiteSpace(pending.CustomerIp) && !string.Equals(order.CustomerIp, pending.CustomerIp, StringComparison.Ordinal))
        {
            order.CustomerIp = pending.CustomerIp;
            await _orderService.UpdateOrderAsync(order);
        }

        // Clears the customer's stored process payment request for this store.
        await _genericAttributeService.SaveAttributeAsync<string>(customer, NopCustomerDefaults.ProcessPaymentRequestAttribute, null, pending.StoreId);
        await RecordCartChangedPaymentAsync(order, attempt, transaction, pending, source, versionChanged);
        // The pending checkout is cleared last, so an exception while recording the payment leaves
        // it stored.
        await ClearPendingCheckoutAsync(customer, pending.StoreId);

        if (_showDebugInfo)
            await LogDebugAsync($"Order {order.Id} (number {order.CustomOrderNumber}, guid {order.OrderGuid}, total {order.OrderTotal}) was created for PostFinance transaction {transaction.Id} ({transaction}). State: {transaction.State}. Version change: {versionChanged}. Source: {source}.");

        return (order, warnings);
    }
}
