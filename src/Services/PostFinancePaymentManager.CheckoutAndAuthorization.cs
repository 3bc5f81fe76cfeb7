/*
 * Applies pending-checkout preferences and authorization results to nopCommerce customers and
 * orders. CompleteCheckoutAsync restores the language and currency stored with a pending checkout.
 * It does this either through the work context, when a webhook can switch to the customer, or by
 * writing the customer record. ApplyTransactionStateAsync marks a freshly reloaded order as
 * authorized and notes how PostFinance will complete it.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Represents the service applying PostFinance Checkout payment results to nopCommerce orders
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    #region Methods

    public async Task CompleteCheckoutAsync(PostFinancePendingCheckout pending, Customer customer, bool fromWebhook = false)
    {
        // A language is kept only if its stored id is positive, it is published and it is mapped
        // to the pending checkout's store; otherwise the customer's current one stays.
        var language = pending.LanguageId > 0
            ? await _languageService.GetLanguageByIdAsync(pending.LanguageId)
            : null;
        if (language is not null && (!language.Published || !await _storeMappingService.AuthorizeAsync(language, pending.StoreId)))
            language = null;
        // Currency follows the same rules as language: positive id, published and mapped to the
        // store.
        var currency = pending.CurrencyId > 0
            ? await _currencyService.GetCurrencyByIdAsync(pending.CurrencyId)
            : null;
        if (currency is not null && (!currency.Published || !await _storeMappingService.AuthorizeAsync(currency, pending.StoreId)))
            currency = null;

        if (fromWebhook)
        {
            // A webhook runs without the customer's session, so the customer is made current
            // first. Checking the current customer confirms the switch worked before the working
            // language and currency are set.
            await _workContext.SetCurrentCustomerAsync(customer);
            var current = await _workContext.GetCurrentCustomerAsync();
            if (current?.Id == customer.Id)
            {
                if (language is not null && customer.LanguageId != language.Id)
                    await _workContext.SetWorkingLanguageAsync(language);
                if (currency is not null && customer.CurrencyId != currency.Id)
                    await _workContext.SetWorkingCurrencyAsync(currency);
                // Returning here skips the direct record update below. If the switch did not take
                // effect, the code falls through and writes the ids to the customer instead.
                return;
            }
        }

        var changed = false;
        if (language is not null && customer.LanguageId != language.Id)
        {
            customer.LanguageId = language.Id;
            changed = true;
        }
        if (currency is not null && customer.CurrencyId != currency.Id)
        {
            customer.CurrencyId = currency.Id;
            changed = true;
        }
        // The customer is saved only when at least one id differs, so repeating the call writes
        // nothing.
        if (changed)
            await _customerService.UpdateCustomerAsync(customer);
    }

    public async Task ApplyTransactionStateAsync(PostFinanceTransaction transaction, Order order)
    {
        var current = await _orderService.GetOrderByIdAsync(order.Id);
        // Reloading avoids acting on a stale order, and an order in a final state is never moved
        // back to authorized.
        if (current is null || await IsInFinalStateAsync(current))
            return;

        if (_orderProcessingService.CanMarkOrderAsAuthorized(current))
        {
            await AddOrderNoteAsync(current, transaction);
            await _orderProcessingService.MarkAsAuthorizedAsync(current);
            // For the completing behavior, the note tells the merchant that capture waits until
            // the completion timeout, shown in UTC.
            if (PostFinanceTransactionStatus.Is(transaction.CompletionBehavior, PostFinanceTransactionStatus.Completing))
            {
                await SaveOrderNoteAsync(current,
                    $"PostFinance transaction {transaction.Id} for order {current.Id} was authorized, but nopCommerce will not capture the order until {FormatUtcTimestamp(transaction.CompletionTimeoutOn)} UTC (end of the processing period).", false, false);
            }
            else
            {
                await SaveOrderNoteAsync(current,
                    $"PostFinance transaction {transaction.Id} for order {current.Id} was authorized. Completion behavior is {transaction.CompletionBehavior ?? "unknown"}.", false, false);
            }
        }
    }

    #endregion
}
