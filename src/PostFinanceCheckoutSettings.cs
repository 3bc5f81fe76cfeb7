/*
 * Holds the configuration that nopCommerce stores for the PostFinance Checkout plugin. The
 * processor reads it for the order creation mode, fees, payment info skipping and debug logging.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout
{
    public class PostFinanceCheckoutSettings : ISettings
    {
        public long SpaceId { get; set; }

        public long ApplicationUserId { get; set; }

        public string AuthenticationKey { get; set; }

        public EnvironmentMode EnvironmentMode { get; set; }

        /// <summary>
        /// AfterPayment makes ProcessPaymentAsync require a matching order scope; BeforePayment
        /// lets SkipPaymentInfo take effect.
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }

        public bool RefundWhenOrderFails { get; set; }

        public IntegrationMode IntegrationMode { get; set; }

        public TransactMode TransactMode { get; set; }

        public string AllowedPaymentMethodConfigurationIds { get; set; }

        public bool SendOrderLines { get; set; }

        public bool SendAddresses { get; set; }

        public bool DisableProviderEmails { get; set; }

        public bool RequireSignedWebhooks { get; set; }

        public long WebhookUrlId { get; set; }

        public long WebhookListenerTransactionId { get; set; }

        public long WebhookListenerRefundId { get; set; }

        /// <summary>
        /// Takes effect only when CreateOrderMode is BeforePayment.
        /// </summary>
        public bool SkipPaymentInfo { get; set; }

        public bool SupportMultiCurrency { get; set; }

        public string Description { get; set; }

        public string RedirectionTip { get; set; }

        /// <summary>
        /// Passed, together with AdditionalFeePercentage, to the order total service; when that
        /// flag is true the fee is treated as a percentage.
        /// </summary>
        public decimal AdditionalFee { get; set; }

        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Read once by the processor's constructor to switch debug logging on or off.
        /// </summary>
        public bool showDebugInfo { get; set; }

        public string SerialNumber { get; set; }
    }
}
