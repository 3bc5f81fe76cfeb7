/*
 * Declares the REST calls the plugin makes to PostFinance Checkout. They cover transactions and
 * their payment page and Lightbox script URLs, completion, void and refunds, the space's payment
 * method configurations, and webhook URLs, listeners and signing keys. Every method takes the
 * settings to use, so one client instance can serve different stores' credentials call by call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    /// <summary>
    /// PostFinance Checkout REST client: one HTTP call per method, authenticated with the given settings.
    /// </summary>
    public interface IPostFinanceApiClient
    {
        Task<PostFinanceTransaction> CreateTransactionAsync(PostFinanceTransactionCreate request, PostFinanceCheckoutSettings settings);

        Task<PostFinanceTransaction> GetTransactionAsync(long transactionId, PostFinanceCheckoutSettings settings);

        /// <summary>
        /// Confirmation applies a pending update to a transaction that already exists, identified
        /// by its long ID.
        /// </summary>
        Task<PostFinanceTransaction> ConfirmTransactionAsync(long transactionId, PostFinanceTransactionPending pending, PostFinanceCheckoutSettings settings);

        Task<string> GetPaymentPageUrlAsync(long transactionId, PostFinanceCheckoutSettings settings);

        Task<string> GetLightboxJavaScriptUrlAsync(long transactionId, PostFinanceCheckoutSettings settings);

        /// <summary>
        /// The space-wide list is GetPaymentMethodConfigurationsAsync; this one is narrowed to one
        /// transaction and an integration mode string.
        /// </summary>
        Task<IList<PostFinancePaymentMethodConfiguration>> GetTransactionPaymentMethodsAsync(long transactionId, string integrationMode, PostFinanceCheckoutSettings settings);

        /// <summary>
        /// Completion and void return their own result types, not the updated transaction.
        /// </summary>
        Task<PostFinanceTransactionCompletion> CompleteOnlineAsync(long transactionId, PostFinanceCheckoutSettings settings);

        Task<PostFinanceTransactionVoid> VoidOnlineAsync(long transactionId, PostFinanceCheckoutSettings settings);

        Task<PostFinanceRefund> CreateRefundAsync(PostFinanceRefundCreate request, PostFinanceCheckoutSettings settings);

        Task<PostFinanceRefund> GetRefundAsync(long refundId, PostFinanceCheckoutSettings settings);

        Task<IList<PostFinancePaymentMethodConfiguration>> GetPaymentMethodConfigurationsAsync(PostFinanceCheckoutSettings settings);

        Task<IList<PostFinanceWebhookUrl>> GetWebhookUrlsAsync(PostFinanceCheckoutSettings settings);

        Task<PostFinanceWebhookUrl> CreateWebhookUrlAsync(PostFinanceWebhookUrlCreate request, PostFinanceCheckoutSettings settings);

        Task<IList<PostFinanceWebhookListener>> GetWebhookListenersAsync(PostFinanceCheckoutSettings settings);

        Task<PostFinanceWebhookListener> CreateWebhookListenerAsync(PostFinanceWebhookListenerCreate request, PostFinanceCheckoutSettings settings);

        /// <summary>
        /// The key is requested by its string ID and returned as a string.
        /// </summary>
        Task<string> GetWebhookPublicKeyAsync(string keyId, PostFinanceCheckoutSettings settings);
    }
}
