using System;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Represents the common interface for communicating with PostFinance (Checkout).
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <summary>
    /// Retrieves the payment amount, the payment currency, and the applied currency rate
    /// for the given order.
    /// </summary>
    /// <param name="amount">The payment amount without any surcharge or discount.</param>
    /// <param name="order">The order to calculate the total.</param>
    /// <param name="supportMultiCurrency">A value indicating whether to use multi currency support, if the feature is available and enabled.</param>
    /// <returns>A task representing the payment amount, the payment currency, and the applied currency rate.</returns>
    /// <remarks>
    /// Important: If multi currency support is enabled for the plugin and if the customer
    /// has changed the currency, then all related amounts are being calculated by using
    /// that currency instead of the primary store currency.
    /// </remarks>
    public async Task<(decimal amount, Currency currency, decimal currencyRate)> AmountCalculationAsync(decimal amount,
        Order order, bool supportMultiCurrency = true)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine($"- Initial amount: '{amount}'. - Customer currency code: '{order.CustomerCurrencyCode}'. - Currency rate: '{order.CurrencyRate}'. - Apply multi currency support: '{supportMultiCurrency}'.");

        Currency currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (currency == null)
        {
            throw new NopException("An error occurred, the primary store currency cannot be loaded.");
        }

        sb.AppendLine($"- The payment currency: '{currency.CurrencyCode}'.");

        decimal currencyRate = decimal.One;
        if (supportMultiCurrency && !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode))
        {
            Currency customerCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            if (customerCurrency != null)
            {
                currency = customerCurrency;
                currencyRate = order.CurrencyRate > decimal.Zero ? order.CurrencyRate : decimal.One;

                amount = amount * currencyRate;

                sb.AppendLine($"- Updated payment currency: '{currency.CurrencyCode}', currency rate: '{currencyRate}', amount: '{amount}'.");
            }
        }

        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

            sb.AppendLine($"- Updated amount after rounding has been applied: '{amount}'.");
        }

        amount = PostFinanceAmountHelper.Round(amount, currency.CurrencyCode);

        sb.AppendLine($"- Updated amount after rounding according to the currency requirements: '{FormatAmount(amount, currency.CurrencyCode)}'.");

        if (_showDebugInfo)
        {
            await LogDebugAsync(sb.ToString());
        }

        return (amount, currency, currencyRate);
    }

    /// <summary>
    /// Gets the order's current transaction attempt: the values stored on the order for its transaction.
    /// </summary>
    /// <param name="order">The order to process the data.</param>
    /// <returns>
    /// A task representing a tuple including the transaction ID, the transaction amount,
    /// the transaction currency code, and the currency rate.
    /// </returns>
    public async Task<(long transactionId, decimal? transactionAmountAttribute, string transactionCurrencyAttribute, decimal? currencyRateAttribute)> GetCurrentTransactionAttemptAsync(Order order)
    {
        long authorizationTransactionId = GetInt64Value(order.AuthorizationTransactionId);

        decimal? transactionAmountAttribute = await GetDecimalAttributeAsync(
            order: order,
            key: PostFinanceCheckoutDefaults.TransactionAmountAttribute);

        string transactionCurrencyAttribute = await _genericAttributeService.GetAttributeAsync<string>(
            entity: order,
            key: PostFinanceCheckoutDefaults.TransactionCurrencyAttribute);

        decimal? currencyRateAttribute = await GetDecimalAttributeAsync(
            order: order,
            key: PostFinanceCheckoutDefaults.CurrencyRateAttribute);

        return (authorizationTransactionId, transactionAmountAttribute, transactionCurrencyAttribute, currencyRateAttribute);
    }

    /// <summary>
    /// Returns the culture of the language with the given ID if available, otherwise the culture
    /// of the current working language, otherwise <c>NULL</c>.
    /// </summary>
    /// <returns>The culture, or <c>NULL</c> if no language is found.</returns>
    public virtual async Task<string> GetCustomerCultureAsync(int languageId)
    {
        Language language = null;

        if (languageId > 0)
        {
            language = await _languageService.GetLanguageByIdAsync(languageId);
        }

        language ??= await _workContext.GetWorkingLanguageAsync();

        return language?.LanguageCulture;
    }

    private async Task<decimal?> GetDecimalAttributeAsync(Order order, string key)
    {
        string value = await _genericAttributeService.GetAttributeAsync<string>(entity: order, key: key);

        return PostFinanceAmountHelper.ParseInvariant(value);
    }
}
