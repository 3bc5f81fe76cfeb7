using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// Payment manager for PostFinance Checkout.
/// </summary>
public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    /// <summary>
    /// Verify transaction amount equals nopCommerce order total. Saves an order note and throws NopException on mismatch.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <param name="transaction">PostFinance transaction object</param>
    public async Task VerifyTransactionAmountAsync(Order order, PostFinanceTransaction transaction)
    {
        //get transaction amount and currency attributes
        var transactionAmount = await GetDecimalAttributeAsync(order, PostFinanceCheckoutDefaults.TransactionAmountAttribute);
        var transactionCurrency = await _genericAttributeService.GetAttributeAsync<string>(order, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute);
        //if there is no stored amount or currency, calculate them from the order
        if (!transactionAmount.HasValue || transactionAmount <= decimal.Zero || string.IsNullOrWhiteSpace(transactionCurrency))
        {
            //get currency rate attribute that was used to convert order total to PostFinance customer currency
            var currencyRate = await GetDecimalAttributeAsync(order, PostFinanceCheckoutDefaults.CurrencyRateAttribute);
            if (currencyRate.HasValue && currencyRate.Value > decimal.Zero && !string.IsNullOrWhiteSpace(transactionCurrency))
            {
                //calculate amount
                transactionAmount = PostFinanceAmountHelper.Round(order.OrderTotal * currencyRate.Value, transactionCurrency);
            }
            else
            {
                //get settings
                var settings = await LoadSettingsAsync(order.StoreId);

                //support multi currency?
                (var orderTotalInPostFinanceCheckoutCurrency, var currency, _) = await AmountCalculationAsync(order.OrderTotal, order, settings.SupportMultiCurrency);
                transactionAmount = orderTotalInPostFinanceCheckoutCurrency;
                transactionCurrency = currency.CurrencyCode;
            }
        }

        //verbose logging
        if (_showDebugInfo)
            await LogDebugAsync($"Order '{order.Id}': comparing settings: order total: '{order.OrderTotal}', transaction amount: '{FormatAmount(transactionAmount.Value, transactionCurrency)}', transaction retrieved: '{transaction}'");

        //compare amounts and currencies
        if (PostFinanceAmountHelper.AreEqual(transaction.AuthorizationAmount, transactionAmount!.Value, transactionCurrency!)
            && string.Equals((transaction.Currency ?? transactionCurrency).Trim(), transactionCurrency.Trim(), StringComparison.OrdinalIgnoreCase))
            return;

        var message = $"Transaction {transaction.Id} mismatch. Transaction retrieved: '{transaction}'. Expected amount: {FormatAmount(transactionAmount.Value, transactionCurrency!)}. Order total: {order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)}, order id: {order.Id}.";
        await SaveOrderNoteAsync(order, message, true, false);
        throw new NopException(message);
    }
}
