/*
 * Creates a PostFinance Checkout transaction for an existing order and records it as the order's
 * authorization. It works out the payment amount and currency, builds the request from the store's
 * settings, the addresses and the lines, sends it, and rejects a reply whose amount or currency
 * differs from the invoice. Under a per-order lock, it then stores the new transaction id, amount,
 * currency, rate and space id on the order. Any transaction it replaces is moved into the attempt
 * history first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
	public partial class PostFinancePaymentManager : IPostFinancePaymentManager
	{
		#region Methods

		/// <summary>
		/// Each throw happens before the order is updated, so an exception leaves the stored
		/// authorization unchanged.
		/// </summary>
		public async Task<PostFinanceTransaction> CreateTransactionAsync(Order order, Customer customer, Address billingAddress,
		Address shippingAddress, string successUrl, string failedUrl)
		{
			if (order == null)
				throw new ArgumentNullException(nameof(order));

			// Settings are loaded for the order's store, so the multi-currency, line-item and
			// address options can differ per store.
			PostFinanceCheckoutSettings settings = await LoadSettingsAsync(order.StoreId);
			(decimal paymentCurrencyAmount, Currency paymentCurrency, decimal exchangeRate) = await AmountCalculationAsync(order.OrderTotal, order, settings.SupportMultiCurrency);
			// The code is trimmed and upper-cased once, and this normalized form is used for the
			// request, the comparisons and the logs.
			string currencyCode = paymentCurrency.CurrencyCode.Trim().ToUpperInvariant();
			// A zero or negative total stops here, before any remote call is made.
			if (paymentCurrencyAmount <= decimal.Zero)
				throw new NopException($"PostFinance Checkout cannot create a manual order transaction for order #{order.CustomOrderNumber}. Order total is {FormatAmount(paymentCurrencyAmount, currencyCode)}.");

			if (customer == null)
				customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);

			Address orderBillingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
			Address orderShippingAddress = order.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;
			string emailAddress = null;
			// The billing address email takes precedence over the customer's email, and each is
			// used only when it passes the email check.
			if (CommonHelper.IsValidEmail(orderBillingAddress?.Email))
				emailAddress = orderBillingAddress.Email.Trim();
			else if (CommonHelper.IsValidEmail(customer?.Email))
				emailAddress = customer.Email.Trim();
			// An email that is too long is dropped rather than shortened.
			if (emailAddress != null && emailAddress.Length > PostFinanceCheckoutDefaults.EmailMaxLength)
				emailAddress = null;
			List<long> allowedPaymentMethodConfigurationIds = ParseIdList(settings.AllowedPaymentMethodConfigurationIds);
			PostFinanceTransactionCreate transactionCreate = CreateTransactionRequest(settings, allowedPaymentMethodConfigurationIds);
			// With SendOrderLines, the detailed lines get the exchange rate and the expected
			// total; otherwise a single line for the whole amount is sent.
			transactionCreate.LineItems = settings.SendOrderLines ? await BuildLineItemsAsync(order, exchangeRate, paymentCurrencyAmount, currencyCode) : BuildSingleOrderLine(order, paymentCurrencyAmount, currencyCode);
			transactionCreate.Currency = currencyCode;
			transactionCreate.Language = PostFinanceLanguageHelper.Map(await GetCustomerCultureAsync(order.CustomerLanguageId));
			transactionCreate.MerchantReference = BuildMerchantReference(settings, order.CustomOrderNumber);
			// The order number is passed through SanitizeAscii with the merchant reference maximum
			// length.
			transactionCreate.InvoiceMerchantReference = PostFinanceAmountHelper.SanitizeAscii(order.CustomOrderNumber, PostFinanceCheckoutDefaults.MerchantReferenceMaxLength);
			transactionCreate.CustomerId = order.CustomerId.ToString(CultureInfo.InvariantCulture);
			transactionCreate.CustomerEmailAddress = emailAddress;
			// With SendAddresses off, both addresses are sent as null.
			transactionCreate.BillingAddress = settings.SendAddresses ? await CreateAddressAsync(orderBillingAddress) : null;
			transactionCreate.ShippingAddress = settings.SendAddresses ? await CreateAddressAsync(orderShippingAddress) : null;
			transactionCreate.SuccessUrl = successUrl;
			transactionCreate.FailedUrl = failedUrl;
			// When the customer can't be loaded, the customer guid entry is an empty string rather
			// than missing.
			transactionCreate.MetaData = new Dictionary<string, string>
			{
				[PostFinanceCheckoutDefaults.MetadataOrderGuid] = order.OrderGuid.ToString(),
				[PostFinanceCheckoutDefaults.MetadataOrderId] = FormatInt64(order.Id),
				[PostFinanceCheckoutDefaults.MetadataStoreId] = order.StoreId.ToString(CultureInfo.InvariantCulture),
				[PostFinanceCheckoutDefaults.MetadataCustomerGuid] = customer?.CustomerGuid.ToString() ?? string.Empty,
				[PostFinanceCheckoutDefaults.MetadataPlugin] = $"{PluginLog.SystemName}/{PluginLog.ReleaseVersion}"
			};
			// The shipping method is truncated to the maximum length and then sanitized with the
			// same limit.
			transactionCreate.ShippingMethod = PostFinanceAmountHelper.SanitizeAscii(PostFinanceAmountHelper.Truncate(order.ShippingMethod, PostFinanceCheckoutDefaults.ShippingMethodMaxLength), PostFinanceCheckoutDefaults.ShippingMethodMaxLength);

			if (_showDebugInfo)
			{
				// The authentication key is written only in masked form.
				await LogDebugAsync($"Create PostFinance Checkout transaction for order #{order.Id}. Amount: {FormatAmount(paymentCurrencyAmount, currencyCode)}, exchangeRate: {exchangeRate}, lines: {transactionCreate.LineItems.Count}, linesTotal: {FormatAmount(PostFinanceLineItemBuilder.Sum(transactionCreate.LineItems), currencyCode)}, completionBehavior: {transactionCreate.CompletionBehavior}, environmentSelectionStrategy: {transactionCreate.EnvironmentSelectionStrategy}, language: {transactionCreate.Language}, spaceId: {settings.SpaceId}, applicationUserId: {settings.ApplicationUserId}, authenticationKey: {PostFinanceJwtHelper.MaskKey(settings.AuthenticationKey)}, allowedPaymentMethodConfigurationIds: {string.Join(",", allowedPaymentMethodConfigurationIds)}.");
			}

			// This calls the overload that takes the prepared request, and a null result or a
			// non-positive id is treated as failure.
			PostFinanceTransaction transaction = await CreateTransactionAsync(transactionCreate, order, paymentCurrencyAmount, currencyCode, settings);
			if (transaction == null || transaction.Id <= 0)
				throw new PostFinanceException($"PostFinance Checkout could not create a manual order transaction for order #{order.CustomOrderNumber}.", null);

			// When the reply has no positive authorization amount, the sum of its lines is used
			// instead, or zero when there are no lines.
			decimal transactionAmount = transaction.AuthorizationAmount > decimal.Zero
				? transaction.AuthorizationAmount
				: (transaction.LineItems?.Sum(l => l.AmountIncludingTax) ?? decimal.Zero);

			// When the reply has no currency, the requested code is assumed.
			string transactionCurrency = string.IsNullOrWhiteSpace(transaction.Currency)
				? currencyCode
				: transaction.Currency.Trim().ToUpperInvariant();

			// Mismatches are checked only when an amount came back. The note is saved before the
			// throw, and the transaction id is not stored on the order.
			if (transactionAmount > decimal.Zero &&
				(!PostFinanceAmountHelper.AreEqual(transactionAmount, paymentCurrencyAmount, currencyCode) ||
				 !string.Equals(transactionCurrency, currencyCode, StringComparison.OrdinalIgnoreCase)))
			{
				string mismatchMessage = $"PostFinance Checkout transaction {transaction.Id} was created with {FormatAmount(transactionAmount, transactionCurrency)} but the invoice total is {FormatAmount(paymentCurrencyAmount, currencyCode)}.";
				await SaveOrderNoteAsync(order, mismatchMessage, true, false);
				throw new NopException(mismatchMessage);
			}

			// This is logged whether or not debug output is enabled.
			if (transactionAmount <= decimal.Zero)
			{
				await LogDebugAsync($"PostFinance Checkout transaction {transaction.Id} returned no amount. Proceeding with the invoice total.");
			}

			// The lock is keyed by the order guid, and the order is reloaded inside it so the
			// replacement check sees the latest stored id.
			using (await PostFinanceOrderLock.LockAsync(order.OrderGuid))
			{
				order = await _orderService.GetOrderByIdAsync(order.Id);
				long existingTransactionId = GetInt64Value(order.AuthorizationTransactionId);
				bool replacingExistingTransaction = existingTransactionId > 0 && existingTransactionId != transaction.Id;

				// The previous current attempt is moved into the history before its id and
				// attributes are overwritten.
				if (replacingExistingTransaction)
					await RefreshOrderPaymentDataAsync(order);

				order.AuthorizationTransactionId = FormatInt64(transaction.Id);
				order.AuthorizationTransactionResult = GetNormalizedTransactionState(transaction);
				order.AuthorizationTransactionCode = null;
				await _orderService.UpdateOrderAsync(order);

				// The invoice total is stored when the reply had no amount, and the refunded
				// amount is reset to zero for the new transaction.
				await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.TransactionAmountAttribute, transactionAmount > decimal.Zero ? transactionAmount : paymentCurrencyAmount);
				await _genericAttributeService.SaveAttributeAsync(order, PostFinanceCheckoutDefaults.TransactionCurrencyAttribute, transactionCurrency);
				await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.CurrencyRateAttribute, exchangeRate);
				await _genericAttributeService.SaveAttributeAsync(order, PostFinanceCheckoutDefaults.SpaceIdAttribute, settings.SpaceId.ToString(CultureInfo.InvariantCulture));
				await SaveAttributeAsync(order, PostFinanceCheckoutDefaults.RefundedAmountAttribute, decimal.Zero);

				string transactionNote = $"PostFinance Checkout transaction {transaction.Id} created for {FormatAmount(transactionAmount > decimal.Zero ? transactionAmount : paymentCurrencyAmount, transactionCurrency)}. CompletionBehavior: {transactionCreate.CompletionBehavior}, EnvironmentSelectionStrategy: {transactionCreate.EnvironmentSelectionStrategy}, LineItems: {transactionCreate.LineItems.Count}.";
				if (replacingExistingTransaction)
					transactionNote += $" Replaced previous transaction {existingTransactionId}.";

				await SaveOrderNoteAsync(order, transactionNote, false, false);

				return transaction;
			}
		}

		#endregion
	}
}
