/*
 * Holds the fixed values the payment plugin shares: API address, paths and timeout, expand lists,
 * webhook listener names and states, signature header parts, route and URL pairs, order attribute
 * and metadata keys, text length limits, and retry counts. Every member is a static
 * expression-bodied property, so each read re-evaluates it and nothing here holds mutable state.
 * The one method turns a text id plus arguments into an English sentence for refund results and
 * order notes.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

public static class PostFinanceCheckoutDefaults
{
    public static string ApiBaseUrl => "https://app-wallee.com/api/";
    public static string ApiPathPrefix => "api/";

    /// <summary>
    /// Built again on every read from PluginLog.ReleaseVersion, so the header follows whatever
    /// release value that member reports.
    /// </summary>
    public static string UserAgent => "Payments.PostFinanceCheckout/" + PluginLog.ReleaseVersion + " (nopCommerce)";
    public static int RequestTimeoutSeconds => 30;

    public static string ReadExpand => "labels,metaData";
    public static string RefundExpand => "labels";

    public static string PaymentPageIntegrationMode => "paymentPage";
    public static string LightboxIntegrationMode => "lightbox";
    public static string PaymentMethodConfigurationExpand => "paymentMethod";
    public static string WebhookListenerExpand => "url";

    public static long TransactionEntityId => 1472041829003;
    public static long RefundEntityId => 1472041839405;

    /// <summary>
    /// The collection expression runs on each read, so every caller gets a fresh array and can
    /// change it without affecting other callers.
    /// </summary>
    public static string[] TransactionListenerStates =>
        ["OmissionStateTransition", "ForceCreate", "Confirmed", "Processing", "Authorized", "Fulfill"];

    public static string[] RefundListenerStates => ["Successful", "Failed"];

    public static string WebhookUrlName => "FoxPostFinanceCheckout";
    public static string WebhookListenerNameTransaction => "FoxPostFinanceCheckout Transaction";
    public static string WebhookListenerNameRefund => "FoxPostFinanceCheckout Refund";
    /// <summary>
    /// Both listener names fit under this limit: the transaction name has 34 characters and the
    /// refund name has 29.
    /// </summary>
    public static int WebhookNameMaxLength => 50;
    public static string WebhookStateActive => "ACTIVE";

    public static string SignatureHeader => "x-signature";
    public static string SignatureAlgorithm => "SHA256withECDSA";
    public static string SignatureV2HeaderAlgorithmName => "algorithm";
    public static string SignatureV2HeaderKeyIdName => "keyId";
    public static string SignatureV2HeaderSignatureName => "signature";
    /// <summary>
    /// Accepts 1 to 64 characters, each an ASCII letter, digit, underscore or hyphen; anchors at
    /// both ends mean an empty id or a 65-character id fails.
    /// </summary>
    public static string KeyIdPattern => "^[A-Za-z0-9_-]{1,64}$";

    /// <summary>
    /// The {0} is a composite-format slot, so one template gives a separate cache key for each
    /// value formatted into it.
    /// </summary>
    public static string PublicKeyCacheKey => "Payments.PostFinanceCheckout.publickey.{0}";
    /// <summary>
    /// 1440 minutes is 24 hours.
    /// </summary>
    public static int PublicKeyCacheMinutes => 1440;

    /// <summary>
    /// Each Route value has no leading slash and the matching Url value is the same path with one;
    /// keep each pair in step when changing a path.
    /// </summary>
    public static string RedirectHandlerRoute => "Plugins/PostFinanceCheckout/Redirect";
    public static string RedirectHandlerUrl => "/Plugins/PostFinanceCheckout/Redirect";
    public static string ReturnHandlerRoute => "Plugins/PostFinanceCheckout/Return";
    public static string ReturnHandlerUrl => "/Plugins/PostFinanceCheckout/Return";
    public static string CancelHandlerRoute => "Plugins/PostFinanceCheckout/Cancel";
    public static string CancelHandlerUrl => "/Plugins/PostFinanceCheckout/Cancel";
    public static string WebhookRoute => "Plugins/PostFinanceCheckout/WebHook";
    public static string WebhookUrl => "/Plugins/PostFinanceCheckout/WebHook";
    public static string WebhookStoreParameter => "storeId";
    public static string StartPaymentRoute => "Plugins/PostFinanceCheckout/StartPayment";
    public static string StartPaymentUrl => "/Plugins/PostFinanceCheckout/StartPayment";
    public static string LightboxRoute => "Plugins/PostFinanceCheckout/Lightbox";
    public static string LightboxUrl => "/Plugins/PostFinanceCheckout/Lightbox";
    public static string CheckoutRoute => "Checkout";

    public static string PendingCheckoutAttribute => "Payments.PostFinanceCheckout.PendingCheckout";
    public static int PendingCheckoutMaxAgeDays => 30;

    public static string TransactionAmountAttribute => "Payments.PostFinanceCheckout.TransactionAmount";
    public static string TransactionCurrencyAttribute => "Payments.PostFinanceCheckout.TransactionCurrency";
    public static string CurrencyRateAttribute => "Payments.PostFinanceCheckout.CurrencyRate";
    public static string RefundedAmountAttribute => "Payments.PostFinanceCheckout.RefundedAmount";
    public static string SpaceIdAttribute => "Payments.PostFinanceCheckout.SpaceId";

    public static string PreviousTransactionsAttribute => "Payments.PostFinanceCheckout.PreviousTransactions";
    public static int PreviousTransactionsMax => 5;

    public static string CreatedAfterPaymentAttribute => "Payments.PostFinanceCheckout.CreatedAfterPayment";
    public static string CreatedAfterPaymentNotePrefix => "PaymentReference:";

    public static string MetadataOrderGuid => "OrderGuid";
    public static string MetadataOrderId => "OrderId";
    public static string MetadataStoreId => "StoreId";
    public static string MetadataCustomerGuid => "CustomerGuid";
    public static string MetadataPlugin => "Plugin";
    public static string MetadataCreateOrderMode => "CreateOrderMode";

    public static string PaymentReferenceCustomValueResource => "PaymentReference: {0}.";
    public static string EmptyCartWarningResource => "Plugins.MelveVo.PostFinanceCheckout.EmptyCart";
    public static string OrderCreateFailedResource => "Plugins.MelveVo.PostFinanceCheckout.OrderCreateFailed";
    public static string OrderCreateFailedSimpleResource => "Plugins.MelveVo.PostFinanceCheckout.OrderCreateFailedSimple";
    public static string RoundingResourceName => "Plugins.MelveVo.PostFinanceCheckout.Rounding";

    public static string ReversalExternalIdPrefix => "Payments.PostFinanceCheckout.reversal.";

    /// <summary>
    /// As with the public key template, {0} makes one in-progress key for each value formatted in,
    /// so different orders or transactions do not share a marker.
    /// </summary>
    public static string RefundInProgressCacheKey => "Payments.PostFinanceCheckout.refund-inprogress.{0}";

    public static string CaptureInProgressCacheKey => "Payments.PostFinanceCheckout.capture-inprogress.{0}";

    /// <summary>
    /// If a lookup waits the delay before each retry, 6 retries at 500 ms add up to 3000 ms of
    /// waiting.
    /// </summary>
    public static int OrderLookupRetries => 6;
    public static int OrderLookupDelayMs => 500;

    /// <summary>
    /// On the same reading, 3 retries at 1500 ms add up to 4500 ms.
    /// </summary>
    public static int ReturnStatusRetries => 3;
    public static int ReturnStatusDelayMs => 1500;

    public static int MerchantReferenceMaxLength => 100;
    public static string MerchantReferencePrefix => "";
    public static int LineItemNameMaxLength => 150;
    public static int LineItemUniqueIdMaxLength => 200;
    public static int SkuMaxLength => 200;
    public static int TaxTitleMaxLength => 40;
    public static int AddressNameMaxLength => 100;
    public static int StreetMaxLength => 300;
    public static int PostcodeMaxLength => 40;
    public static int EmailMaxLength => 254;
    public static int UrlMaxLength => 2000;
    public static int ShippingMethodMaxLength => 200;
    public static string RoundingLineUniqueId => "rounding";
    public static string SingleLineUniqueId => "single";
    public static string FallbackLineName => "Item";
    /// <summary>
    /// These three line types read the constants on PostFinanceLineItem, so they always match the
    /// values that class defines.
    /// </summary>
    public static string ProductLineType => Domain.Api.PostFinanceLineItem.TypeProduct;
    public static string FeeLineType => Domain.Api.PostFinanceLineItem.TypeFee;
    public static string DiscountLineType => Domain.Api.PostFinanceLineItem.TypeDiscount;
    public static string PayByPrefix => "Pay by ";

    public static string DEFAULT_DESCRIPTION => "";

    //plain English texts of the refund results and order notes (not resource keys); args as each caller passes them
    private static readonly Dictionary<string, string> LocalizableTexts = new(StringComparer.Ordinal)
    {
        ["NoTransaction"] = "The order has no PostFinance Checkout transaction.",
        ["RefundInProgress"] = "A refund for this order is already in progress.",
        ["TransactionNotFound"] = "PostFinance Checkout transaction {0} was not found.",
        ["CannotRefund"] = "Transaction {0} cannot be refunded in state {1}.",
        ["Nothing"] = "Nothing is left to refund on transaction {0} (already refunded: {1}).",
        ["AmountNonPositive"] = "The refund amount must be greater than zero.",
        ["AmountExceeds"] = "The refund amount {0} exceeds the refundable amount {1}.",
        ["NoReductions"] = "The refund of {1} was rejected and cannot be split into line item reductions: {0}",
        ["NotCreated"] = "PostFinance Checkout created no refund for transaction {0}.",
        ["NoteNotCreated"] = "The refund of {0} for transaction {1} was not created.",
        ["Rejected"] = "Rejected",
        ["FailedNote"] = "Refund {0} failed.",
        ["Reason"] = " Reason: {0}.",
        ["RetryPartialHint"] = " You may retry, for example as a partial refund.",
        ["FailedNoteAmount"] = " Amount {0}, transaction {1}.",
        ["UnexpectedState"] = "Refund {0} has an unexpected state: ",
        ["UnexpectedStateAmount"] = " Amount {0}, transaction {1}.",
        ["RefundCreated"] = "Refund {0} for transaction {1} created: amount {2}, state {3}, refunded in total {4} of {5} paid.",
        ["NotePending"] = " The refund is still pending."
    };

    /// <summary>
    /// Looks up a text by its exact, case-sensitive id; for example Localizable("CannotRefund", 42,
    /// "FULFILL") gives "Transaction 42 cannot be refunded in state FULFILL.". Arguments are placed
    /// by index, so for "NoReductions" the second argument (the amount) is shown before the first.
    /// </summary>
    public static string Localizable(string id, params object[] args)
    {
        // An unknown id, including one that differs only in case, comes back as the id itself,
        // unformatted. Invariant culture formats a decimal 12.5 as "12.5" on any server locale.
        // Passing fewer arguments than the text's highest placeholder needs makes string.Format
        // throw FormatException, while extra arguments are ignored.
        return LocalizableTexts.TryGetValue(id, out var text)
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args)
            : id;
    }
}
