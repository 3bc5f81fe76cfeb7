using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Attributes;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using System;
using System.Collections.Generic;
using Nop.Core.Domain.Attributes;
using Nop.Core.Domain.Payments;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// PostFinance payment manager
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <summary>
    /// Get payment transaction currency and the multi-store currency rate (rate / store base rate).
    /// Throws NopException if the cart total or the currency could not be determined.
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <param name="customer">Customer</param>
    /// <param name="store">Store</param>
    /// <param name="supportMultiCurrency">Whether to apply the multi-currency rules</param>
    /// <returns>amount, roundedAmount, currency, rate, currentLanguage, currentCurrency</returns>
    public virtual async Task<(decimal amount, decimal roundedAmount, Currency currency, decimal rate, Language currentLanguage, Currency currentCurrency)> GetPaymentTransactionCurrencyAsync(
        IList<ShoppingCartItem> cart, Customer customer, Store store, bool supportMultiCurrency)
    {
        var (shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
        if (!shoppingCartTotal.HasValue)
            throw new NopException(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.PostFinanceCheckout.Services.Checkout.Transaction.MissingCartTotal"));

        var amount = shoppingCartTotal.Value;

        //the currency stored in currency settings
        var storeCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (storeCurrency == null)
            throw new NopException("Currency could not be loaded.");

        //the customer currency, falling back to the working currency if it is inactive or unset
        var customerCurrency = await _currencyService.GetCurrencyByIdAsync(customer.CurrencyId ?? 0);
        var currentCurrency = customerCurrency != null && customerCurrency.Published &&
            await _storeMappingService.AuthorizeAsync(customerCurrency, store.Id)
            ? customerCurrency
            : await _workContext.GetWorkingCurrencyAsync();

        var currentLanguage = await _languageService.GetLanguageByIdAsync(customer.LanguageId ?? 0);
        if (currentLanguage == null || !currentLanguage.Published
            || !await _storeMappingService.AuthorizeAsync(currentLanguage, store.Id))
            currentLanguage = await _workContext.GetWorkingLanguageAsync();

        //prepare a multi-currency comment
        var paymentTransactionComment = new System.Text.StringBuilder();
        paymentTransactionComment.AppendLine($"A payment transaction for a cart of the customer #{customer.Id} was created. Cart total: {amount}; Selected currency: {currentCurrency.CurrencyCode}; Current currency rate: {currentCurrency.Rate}; Current language: {currentLanguage.LanguageCulture}; Multi currency support: {supportMultiCurrency}");

        //At this point the cart total as well as product and shipping prices should be set in the current working currency.
        //Now, we need to convert amounts to the base (default) currency on which the selected payment gateway works.
        var transactionCurrency = storeCurrency;
        var multicurrencyRate = 1m;
        decimal transactionAmount = amount;
        if (supportMultiCurrency && storeCurrency.Rate > 0)
        {
            transactionCurrency = currentCurrency;
            //applying multi-store currency rate - hence the rate / store base rate
            multicurrencyRate = currentCurrency.Rate / storeCurrency.Rate;
            transactionAmount = amount * multicurrencyRate;

            paymentTransactionComment.AppendLine($"Currency conversion: {transactionCurrency.CurrencyCode}; Multi-store currency rate: {multicurrencyRate}; Amount: {transactionAmount}");
        }

        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            transactionAmount = await _priceCalculationService.RoundPriceAsync(transactionAmount, transactionCurrency);
            paymentTransactionComment.AppendLine($"Rounded amount: {transactionAmount}");
        }

        //Finally, we round the amount to prevent precision errors.
        transactionAmount = PostFinanceAmountHelper.Round(transactionAmount, transactionCurrency.CurrencyCode);
        paymentTransactionComment.AppendLine($"Rounded according to the currency decimal digits: {FormatAmount(transactionAmount, transactionCurrency.CurrencyCode)}");

        if (_showDebugInfo)
            await LogDebugAsync(paymentTransactionComment.ToString());

        return (amount, transactionAmount, transactionCurrency, multicurrencyRate, currentLanguage, currentCurrency);
    }

    /// <summary>
    /// Create a transaction on PostFinanceCheckout
    /// </summary>
    public async Task<PostFinanceTransaction> CreateTransactionAsync(PostFinanceTransactionCreate request, Order order, decimal amount, string currencyCode, PostFinanceCheckoutSettings settings)
    {
        return await CreateTransactionAsync(request, settings, reference: $"{order.CustomOrderNumber}", singleLine: () => BuildSingleOrderLine(order, amount, currencyCode));
    }

    /// <summary>
    /// Get the currency rate stored for the order, or 1 if none is stored
    /// </summary>
    private async Task<decimal> GetOrderCurrencyRateAsync(Order order)
    {
        var currencyRate = await GetDecimalAttributeAsync(order, PostFinanceCheckoutDefaults.CurrencyRateAttribute);
        return currencyRate.HasValue && currencyRate.Value > decimal.Zero ? currencyRate.Value : decimal.One;
    }
}
