/*
 * Holds the plugin's English resource strings in two key-to-text tables and writes them into the
 * host's localization store through the ILocalizationService resolved from EngineContext. Install
 * runs the same path as update, which writes the plugin's table first and the table of host-owned
 * keys second. Uninstall deletes only the keys of the plugin's table. Values containing {0}, {1}
 * or {2} are composite format strings that callers fill with string.Format, so a value's
 * placeholders must match the arguments its caller passes; a value with {1} formatted with one
 * argument throws a FormatException.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

/// <summary>
/// Installs, updates and removes the plugin's own resource strings (English).
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The indexer form of the collection initializer assigns each key through the indexer. A key
    /// written twice therefore keeps its last value instead of throwing when the type initializes.
    /// The comment groups are only for reading; the dictionary keeps no grouping. The same English
    /// text can sit under several keys, as with the two "No payment method is available for this
    /// order." entries, because each key is looked up on its own. As a worked case, formatting
    /// "Admin.Plugins.MelveVo.PFC.Webhook.Created" with 5, 11 and 12 gives "Webhooks registered:
    /// webhook URL 5, transaction listener 11, refund listener 12."
    /// </summary>
    private static readonly Dictionary<string, string> Resources = new()
    {
        //configuration page labels
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SpaceId"] = "Space ID",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.ApplicationUserId"] = "Application user ID",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.AuthenticationKey"] = "Authentication key",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.EnvironmentMode"] = "Environment",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.WebhookUrl"] = "Webhook URL",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.WebhookStatus"] = "Webhook status",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.Methods"] = "Payment methods",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.CreateOrderMode"] = "Create order",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RefundWhenOrderFails"] = "Refund when the order cannot be created",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.IntegrationMode"] = "Integration mode",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.TransactMode"] = "Transaction mode",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SendOrderLines"] = "Send order lines",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SendAddresses"] = "Send addresses",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.DisableProviderEmails"] = "Disable PostFinance Checkout emails",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RequireSignedWebhooks"] = "Require signed webhooks",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SkipPaymentInfo"] = "Skip the payment info page",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SupportMultiCurrency"] = "Support multiple currencies",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.Description"] = "Description",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.AdditionalFeePercentage"] = "Additional fee as a percentage",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.showDebugInfo"] = "Debug log",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Payments.PostFinanceCheckout.SerialNumber"] = "Serial number",

        //configuration page messages
        ["Admin.PaymentMethods.List.NotLoaded.Error"] = "The payment methods of the space could not be loaded: {0}",
        ["Admin.PaymentMethods.List.NotLoaded.Generic"] = "The space has no payment method configurations.",
        ["Admin.PaymentMethods.List.NotLoaded.NoCredentials"] = "Enter the space ID, application user ID and authentication key to load the payment methods.",
        ["Admin.Plugins.MelveVo.PFC.CredentialsNotConfigured"] = "PostFinance Checkout is not configured: enter the space ID, application user ID and authentication key.",
        ["Admin.Plugins.MelveVo.PFC.InvalidJwt"] = "The stored authentication key is not valid: it must be the Base64 key of the application user.",
        ["Admin.Plugins.MelveVo.PFC.Webhook.Created"] = "Webhooks registered: webhook URL {0}, transaction listener {1}, refund listener {2}.",
        ["Admin.Plugins.MelveVo.PFC.Webhook.NotCreated"] = "Webhooks are not registered yet.",
        ["Admin.Plugins.MelveVo.PFC.Webhook.NotCreated.CreateOrderMode.AfterPayment"] = "Webhooks are not registered yet. Orders are created after payment, so register the webhooks to have orders created for paid transactions.",
        ["Admin.Plugins.MelveVo.PFC.WebhookUrl.Warning"] = "The webhook URL is not a public HTTPS address, so PostFinance Checkout cannot deliver notifications to it.",
        ["MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.AuthenticationKey.Invalid"] = "The authentication key is not valid Base64 and was not saved.",
        ["MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.AuthenticationKey.Test"] = "The test environment is forced: use the authentication key of an application user of the test environment.",
        ["MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.IntegrationMode.Lightbox"] = "The Lightbox integration needs the store to run on HTTPS; otherwise customers are sent to the payment page.",
        ["MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.SuccessMessage"] = "The settings have been saved.",
        ["MelveVo.PostFinanceCheckout.ApplicationUrl.WebhookRequired"] = "Webhooks need a public HTTPS store URL.",
        ["MelveVo.PostFinanceCheckout.ApplicationUserIdRequired"] = "Enter the space ID, application user ID and authentication key first.",
        ["MelveVo.PostFinanceCheckout.AuthenticationKey.Invalid"] = "The authentication key is not valid Base64.",
        ["MelveVo.PostFinanceCheckout.ConnectionTestFailed"] = "Connection test failed: {0}",
        ["MelveVo.PostFinanceCheckout.ConnectionTestSucceeded"] = "Connection test succeeded: {0} payment method configuration(s) found ({1}).",
        ["Plugins.FNS.PFCHKO.Notifications.ConfigurationError"] = "The webhooks could not be registered: {0}",
        ["Plugins.FNS.PFCHKO.Notifications.EnterCredentialsFirst"] = "Save the space ID, application user ID and authentication key before registering the webhooks.",
        ["Plugins.FNS.PFCHKO.Notifications.WebhookDeleted"] = "The existing webhook listener {0} is not signed. Delete it in PostFinance Checkout and register the webhooks again to receive signed notifications.",

        //payment method
        ["Plugins.MelveVo.PostFinanceCheckout.PaymentMethodDescription"] = "Pay with PostFinance Checkout",
        ["Plugins.MelveVo.PostFinanceCheckout.CreateOrderAfterPayment.OrderInitializationFailed"] = "The order could not be created. Please start the payment again.",
        ["Plugins.Payments.PostFinanceCheckout.RedirectionTip.PaymentPage"] = "You will be redirected to the PostFinance Checkout payment page to complete the payment.",
        ["Plugins.Payments.PostFinanceCheckout.RedirectionTip.Lightbox"] = "The PostFinance Checkout payment form will open to complete the payment.",
        ["Plugins.Payments.PostFinanceCheckout.Warning.MissingCredentials"] = "This payment method is not configured yet.",
        ["Plugins.Payments.PostFinanceCheckout.Warning.MissingBillingAddress"] = "Please enter a billing address.",
        ["Plugins.Payments.PostFinanceCheckout.Warning.PriceZero"] = "The order total is zero; there is nothing to pay.",
        ["Plugins.Payments.PostFinanceCheckout.Info.CreateOrderMode.AfterPayment.Warning"] = "The order total could not be calculated.",
        ["Plugins.Payments.PostFinanceCheckout.Payment.Fail"] = "The payment could not be started: {0}",
        ["Plugins.Payments.PostFinanceCheckout.PaymentMethod"] = "Payment method",

        //storefront
        ["MelveVo.Plugin.Payments.PostFinanceCheckout.NoAvailablePaymentMethods"] = "No payment method is available for this order.",
        ["MelveVo.Plugin.Payments.PostFinanceCheckout.NotConfigured"] = "The PostFinance Checkout payment method is not configured.",
        ["MelveVo.Plugin.Payments.PostFinanceCheckout.Services.Checkout.Transaction.MissingCartTotal"] = "The cart total could not be calculated.",
        ["MelveVo.PostFinanceCheckout.Lightbox.PageNotFound"] = "The payment page is no longer available.",
        ["MelveVo.PostFinanceCheckout.Message.Pending"] = "Your payment is still being processed. Your order will be confirmed as soon as the payment is complete.",
        ["MelveVo.PostFinanceCheckout.Message.TransactionAlreadyComplete"] = "The payment for order {0} is already complete.",
        ["MelveVo.PostFinanceCheckout.NoPaymentPossible"] = "No payment method is available for this order.",
        ["MelveVo.PostFinanceCheckout.PaymentNotPossible"] = "Order {0} cannot be paid: its payment status is {1}.",
        ["MelveVo.PostFinanceCheckout.TransactionError"] = "An error occurred while preparing the payment: {0}",
        ["MelveVo.PostFinanceCheckout.TransactionFailed"] = "The payment could not be prepared: {0}",
        ["Payment.PostFinanceCheckout.ReturnHandler.Errors.OrderNotFound"] = "The order {0} was not found.",
        ["Payment.PostFinanceCheckout.Unconfirmed"] = "The payment has not been confirmed yet.",
        ["Plugins.MelveVo.Plugin.Payments.PostFinanceCheckout.PaymentPageError"] = "The payment page could not be opened: {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.CalculationException"] = "An error occurred while checking the payment: {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.Callback.CancelNotice"] = "The payment was cancelled.",
        ["Plugins.MelveVo.PostFinanceCheckout.DifferentCustomer"] = "The payment for order {0} has been received.",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.Decline"] = "The payment was declined.",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.ErrorAuthorizing"] = "The payment could not be verified.",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.ErrorPayment"] = "The payment was received, but the order could not be created: {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.ErrorRequest"] = "The payment status could not be read: {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.ErrorReversed"] = "The order could not be created, so the payment has been reversed.",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.Failed"] = "The payment failed. {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.Header"] = "Please contact the store if the problem persists.",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.Voided"] = "The payment was cancelled.",
        ["Plugins.MelveVo.PostFinanceCheckout.Message.WarningNoPaid"] = "No payment was found for order {0}.",
        ["Plugins.MelveVo.PostFinanceCheckout.PaymentMethodDisabled"] = "The PostFinance Checkout payment method is not active.",
        ["Plugins.MelveVo.PostFinanceCheckout.TransactionNotFound"] = "The payment transaction was not found.",
        ["Plugins.MelveVo.PostFinanceCheckout.TransactionNotProcessedMessage"] = "The payment could not be processed: {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.Unknown"] = "The payment was not completed.",
        ["Plugins.MelveVo.PostFinanceCheckout.UnknownCustomer"] = "The customer {0} was not found.",
        ["PostFinanceCheckout.PaymentWorkflowNotRequired"] = "This order needs no payment.",
        ["Plugins.MelveVo.PostFinanceCheckout.StartPayment"] = "Pay now",
        ["Plugins.MelveVo.PostFinanceCheckout.BackToCheckout"] = "Back to checkout",
        ["Plugins.MelveVo.PostFinanceCheckout.RetryPayment"] = "Retry the payment",
        ["Plugins.MelveVo.PostFinanceCheckout.ContinueShopping"] = "Continue shopping",

        //order lines
        ["Plugins.MelveVo.PostFinanceCheckout.EmptyCart"] = "Your shopping cart is empty.",
        ["Plugins.MelveVo.PostFinanceCheckout.OrderCreateFailed"] = "The order could not be created: {0}",
        ["Plugins.MelveVo.PostFinanceCheckout.OrderCreateFailedSimple"] = "The order could not be created.",
        ["Plugins.MelveVo.PostFinanceCheckout.Rounding"] = "Rounding",
        ["PostFinance.PluginName"] = "PostFinance Checkout",
        ["order.summary.orderdiscount"] = "Order discount",
        ["order.summary.paymentmethodadditionalfee"] = "Payment method fee",
        ["order.summary.shipping"] = "Shipping",
        ["plugins.payments.postfinancecheckout.fields.orderDiscount"] = "Discount",
        ["plugins.payments.postfinancecheckout.fields.giftcard"] = "Gift card",
        ["plugins.payments.postfinancecheckout.fields.rewardpoints"] = "Reward points",
        ["rounding.closed"] = "Rounding",
    };

    //host keys the plugin reads, with the placeholders it formats; the host's own, so uninstall leaves them
    private static readonly Dictionary<string, string> HostResources = new()
    {
        ["Admin.Plugins.Saved"] = "Webhooks registered: webhook URL {0}, transaction listener {1}, refund listener {2}.",
        ["Checkout.BillingAddress"] = "Please enter a billing address.",
        ["Errors.ProcessingError"] = "An error occurred while processing the payment: {0}",
        ["Checkout.TermsOfService.IAccept"] = "I agree with the terms of service",
        ["Checkout.TermsOfService.PleaseAccept"] = "Please accept the terms of service before the next step.",
        ["Checkout.TermsOfService.Read"] = "(read)",
        ["Checkout.MinOrderSubtotalAmount"] = "The minimum order sub-total amount is {0}.",
        ["Checkout.MinOrderTotalAmount"] = "The minimum order total amount is {0}.",
        ["Common.WrongEmail"] = "Wrong email",
        ["ShoppingCart.Empty"] = "Your shopping cart is empty.",
        ["ShoppingCart.CannotProcessMoreThanOneRecurringItem"] = "A cart with recurring products cannot be paid with this payment method.",
    };

    /// <summary>
    /// Adds the plugin's resource strings.
    /// </summary>
    public static async Task InstallAsync()
    {
        // Install and update share one path, so a fresh install and a later update leave the same
        // keys with the same English values. Nothing here checks whether the keys already exist.
        await UpdateAsync();
    }

    /// <summary>
    /// Adds or updates the plugin's resource strings.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // The service is resolved from the engine's container at call time, so this can only run
        // once the host engine is up. The host's add-or-update call inserts missing keys and
        // overwrites the text of keys that already exist. Any text changed in the admin for these
        // keys is therefore replaced with the values above each time this runs.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
        // Host-owned keys are written after the plugin's own keys, with the plugin's wording.
        // Because the host looks these keys up everywhere, texts such as the terms-of-service
        // prompts and the minimum order messages read as given in HostResources on every page that
        // uses them, not only on the plugin's pages.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(HostResources);
    }

    /// <summary>
    /// Deletes the plugin's resource strings. Its keys share no prefix, so the keys of its own list are deleted.
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        // Only the names in Resources are deleted; the host's delete call with a list of names
        // removes those resources from each language. Keys that appear only in HostResources keep
        // whatever text the last update wrote.
        await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }
}
