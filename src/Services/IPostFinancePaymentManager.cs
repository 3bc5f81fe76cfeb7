/*
 * Declares everything the plugin's callers need from PostFinance Checkout in store terms rather
 * than raw API terms. That covers loading settings and checking credentials, webhook registration,
 * validating and pricing a cart, keeping a pending checkout per customer and store, building
 * transactions for carts or existing orders, reading transaction and refund state, creating orders
 * after payment, order notes, capture, refund and void, and refund webhooks. Most transaction
 * reads take a store ID where the API client takes settings.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

/// <summary>
/// PostFinance Checkout payment manager: what the controllers, the payment processor and the view component call
/// </summary>
public interface IPostFinancePaymentManager
{
    #region Settings and admin

    Task<PostFinanceCheckoutSettings> LoadSettingsAsync(int storeId);

    /// <summary>
    /// Synchronous. The settings page calls it before any API request, and when it returns false
    /// the page shows the credentials prompt and skips loading the method list.
    /// </summary>
    bool HasCredentials(PostFinanceCheckoutSettings settings);

    Task<string> GetWebhookUrlAsync(PostFinanceCheckoutSettings settings, int storeId);

    /// <summary>
    /// Returns the webhook URL ID and both listener IDs together with a list of IDs reported as
    /// UnsignedEntities.
    /// </summary>
    Task<(long WebhookUrlId, long TransactionListenerId, long RefundListenerId, IList<long> UnsignedEntities)>
        RegisterWebhookAsync(PostFinanceCheckoutSettings settings, int storeId);

    Task<IList<PostFinancePaymentMethodConfiguration>> GetPaymentMethodConfigurationsAsync(PostFinanceCheckoutSettings settings);

    #endregion

    #region Cart

    Task<IList<string>> ValidateCartForPaymentAsync(IList<ShoppingCartItem> cart, Customer customer, Store store);

    Task<(decimal amount, decimal roundedAmount, Currency currency, decimal rate, Language currentLanguage, Currency currentCurrency)> GetPaymentTransactionCurrencyAsync(
        IList<ShoppingCartItem> cart, Customer customer, Store store, bool supportMultiCurrency);

    Task<string> ComputeCartFingerprintAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId, decimal orderTotal, string currencyCode, int languageId);

    /// <summary>
    /// replaced is nullable; null means there is no earlier pending checkout to supersede. The
    /// result pairs the new transaction with its pending record.
    /// </summary>
    Task<(PostFinanceTransaction Transaction, PostFinancePendingCheckout Pending)> CreateTransactionForCartAsync(
        IList<ShoppingCartItem> cart, Customer customer, Store store, Guid orderGuid,
        string successUrl, string failedUrl, string? customerIp,
        PostFinancePendingCheckout? replaced);

    Task<PostFinancePendingCheckout> GetPendingCheckoutAsync(Customer customer, int storeId);

    Task SavePendingCheckoutAsync(Customer customer, int storeId, PostFinancePendingCheckout pending);

    Task ClearPendingCheckoutAsync(Customer customer, int storeId);

    #endregion

    #region Order

    Task<PostFinanceTransaction> CreateTransactionForOrderAsync(Order order, Customer customer, Store store, string successUrl, string failedUrl);

    /// <summary>
    /// includeOpen defaults to true, so a call that passes only the order includes open attempts.
    /// </summary>
    Task<PostFinanceTransaction> FindActivePreviousAttemptAsync(Order order, bool includeOpen = true);

    Task<bool> IsTransactionOfOrderAsync(Order order, long transactionId);

    Task<bool> RestoreAttemptAsync(Order order, long transactionId);

    Task<PostFinanceCreateOrderResult> CreateOrderAsync(Store store, PostFinanceTransaction transaction, bool fromWebhook, bool differentCustomer, Guid orderGuid, Customer? customer);

    Task<bool> IsOrderCreatedAfterPaymentAsync(Order order);

    #endregion

    #region Transaction

    /// <summary>
    /// These return nullable results, unlike the client's, so callers must check for null before
    /// use.
    /// </summary>
    Task<PostFinanceTransaction?> GetTransactionAsync(long transactionId, int storeId);

    Task<string?> GetPaymentPageUrlAsync(long transactionId, int storeId);

    Task<string?> GetLightboxJavaScriptUrlAsync(long transactionId, int storeId);

    Task<IList<PostFinancePaymentMethodConfiguration>> GetTransactionPaymentMethodsAsync(long transactionId, string? integrationMode, int storeId);

    Task<PostFinanceRefund?> GetRefundAsync(long refundId, int storeId);

    /// <summary>
    /// Synchronous; it works on a transaction already fetched and makes no call of its own.
    /// </summary>
    PostFinanceTransactionState ResolveState(PostFinanceTransaction transaction);

    bool IsTimedOut(PostFinanceTransaction transaction);

    Task<Order> GetNopOrderForTransactionAsync(PostFinanceTransaction transaction);

    Task CheckTransactionAsync(PostFinanceTransaction transaction, Order order);

    #endregion

    #region Notes and payments

    /// <summary>
    /// Notes default to non-error and hidden from the customer unless the flags are passed.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);

    Task AddOrderNoteAsync(Order order, PostFinanceTransaction transaction);

    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    #endregion

    #region Webhooks

    Task HandleRefundWebhookAsync(PostFinanceRefund refund, int storeId);

    /// <summary>
    /// forceRefresh defaults to false when callers omit it.
    /// </summary>
    Task<string> GetWebhookPublicKeyAsync(string keyId, PostFinanceCheckoutSettings settings, bool forceRefresh = false);

    #endregion
}
