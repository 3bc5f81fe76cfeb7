// Stand-in for the PostFinance Checkout REST API (no real payments): the in-memory state of the one
// space (transactions, refunds, webhook URLs and listeners), computed from the requests, and the
// signed webhook deliveries sent on each state change.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PostFinanceCheckout.Stub;

/// <summary>
/// Keeps one space's transactions, refunds, webhook URLs and listeners in in-memory dictionaries
/// guarded by a single lock, and answers each call with JSON built from that state. A transaction
/// starts PENDING and moves on through confirmation, the hosted payment page actions (pay, decline,
/// cancel) or the authorization timeout. Every state change goes through SetState, which raises the
/// version and calls Notify. Notify picks the active listeners that match the entity and state, and
/// may add the state and an ECDSA P-256 signature. It hands the body to WebhookDispatcher, which
/// chains deliveries one after another on a task tail and records how each one ended so tests can
/// inspect them. The signing key is created anew with each StubStore instance, so the public key
/// served for verification changes whenever the store is rebuilt.
/// </summary>
public sealed class PaymentPageView
{
    public string Redirect { get; init; }
    public long TransactionId { get; init; }
    public string MerchantReference { get; init; }
    public string Amount { get; init; }
    public string Currency { get; init; }
    public List<StubPaymentMethodConfiguration> Configurations { get; init; } = new();
}

public sealed class StubStore
{
    public const long TransactionEntity = 1472041829003;
    public const long RefundEntity = 1472041839405;
    static readonly string[] LineTypes = ["PRODUCT", "SHIPPING", "DISCOUNT", "FEE", "TIP"];
    static readonly string[] RefundTypes = ["MERCHANT_INITIATED_ONLINE", "MERCHANT_INITIATED_OFFLINE", "CUSTOMER_INITIATED_AUTOMATIC", "CUSTOMER_INITIATED_MANUAL"];
    static readonly string[] ZeroDecimalCurrencies = ["BIF", "CLP", "DJF", "GNF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF"];
    static readonly string[] ThreeDecimalCurrencies = ["BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND"];
    static readonly string[] EchoedFields = ["merchantReference", "invoiceMerchantReference", "customerId", "customerEmailAddress", "language",
        "successUrl", "failedUrl", "billingAddress", "shippingAddress", "shippingMethod", "metaData", "customersPresence", "environmentSelectionStrategy"];

    readonly object _lock = new();
    readonly StubOptions _o;
    readonly WebhookDispatcher _hooks;
    readonly ILogger<StubStore> _log;
    readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly Dictionary<long, Tx> _transactions = new();
    readonly Dictionary<long, Refund> _refunds = new();
    readonly SortedDictionary<long, HookUrl> _urls = new();
    readonly SortedDictionary<long, Listener> _listeners = new();
    long _nextId = 100000;
    long _nextEventId;

    public StubStore(StubOptions o, WebhookDispatcher hooks, ILogger<StubStore> log)
    {
        _o = o;
        _hooks = hooks;
        _log = log;
    }

    /// <summary>Base of the shopper page URLs (set by the server).</summary>
    public Func<string> PagesBase { get; set; } = () => "https://127.0.0.1";

    #region Transactions

    public JsonNode CreateTransaction(JsonObject body)
    {
        var currency = Text(body["currency"])?.Trim().ToUpperInvariant();
        if (currency is not { Length: 3 })
            throw Invalid("currency", "A three-letter ISO 4217 currency is required.");
        var completion = Choice(body, "completionBehavior", "COMPLETE_IMMEDIATELY", "COMPLETE_IMMEDIATELY", "COMPLETE_DEFERRED", "USE_CONFIGURATION");
        var strategy = Choice(body, "environmentSelectionStrategy", "USE_CONFIGURATION", "FORCE_TEST_ENVIRONMENT", "FORCE_PRODUCTION_ENVIRONMENT", "USE_CONFIGURATION");
        Choice(body, "customersPresence", "VIRTUAL_PRESENT", "VIRTUAL_PRESENT", "PHYSICAL_PRESENT", "NOT_PRESENT");
        var lines = ReadLines(body["lineItems"], currency);
        var allowed = new List<long>();
        if (body["allowedPaymentMethodConfigurations"] is JsonArray ids)
            foreach (var node in ids)
                allowed.Add(_o.PaymentMethodConfigurations.Any(c => c.Id == Number(node)) ? (long)Number(node)!.Value
                    : throw Invalid("allowedPaymentMethodConfigurations", $"Unknown payment method configuration {node?.ToJsonString()}."));
        var total = Round(lines.Sum(l => l.Amount), currency);
        if (total < 0)
            throw Invalid("lineItems", "The line items must not sum to a negative amount.");

        var echo = new JsonObject();
        foreach (var field in EchoedFields)
            if (body[field] != null)
                echo[field] = body[field]!.DeepClone();

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var tx = new Tx
            {
                Id = ++_nextId, Version = 1, State = "PENDING", Echo = echo, Currency = currency, CompletionBehavior = completion,
                Environment = strategy switch { "FORCE_TEST_ENVIRONMENT" => "TEST", "FORCE_PRODUCTION_ENVIRONMENT" => "PRODUCTION", _ => _o.DefaultEnvironment },
                Lines = lines, Allowed = allowed, Authorization = total, CreatedOn = now,
                TimeoutOn = now.AddMinutes(_o.AuthorizationTimeoutMinutes), SecurityToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant()
            };
            _transactions[tx.Id] = tx;
            _log.LogInformation("Transaction {Id} created: {Amount} {Currency}, {Completion}", tx.Id, total, currency, completion);
            return tx.ToJson(_o.SpaceId);
        }
    }

    public JsonNode ReadTransaction(long id)
    {
        lock (_lock)
            return Transaction(id).ToJson(_o.SpaceId);
    }

    public JsonNode Confirm(long id, JsonObject body)
    {
        var version = Number(body["version"]) ?? throw Invalid("version", "The version is required.");
        lock (_lock)
        {
            var tx = Transaction(id);
            if (tx.State != "PENDING")
                throw new StubError(409, $"Transaction {id} is {tx.State} and can no longer be confirmed.");
            if (version != tx.Version)
                throw new StubError(409, $"Transaction {id} has version {tx.Version}, not {version}.");
            if (body["merchantReference"] != null)
                tx.Echo["merchantReference"] = body["merchantReference"]!.DeepClone();
            SetState(tx, "CONFIRMED");
            return tx.ToJson(_o.SpaceId);
        }
    }

    public string PaymentPageUrl(long id)
    {
        lock (_lock)
            return PageUrl(Transaction(id));
    }

    public string JavascriptUrl(long id)
    {
        lock (_lock)
        {
            var tx = Transaction(id);
            return $"{PagesBase()}/assets/payment/lightbox-checkout-handler.js?spaceId={_o.SpaceId}&transactionId={tx.Id}&securityToken={tx.SecurityToken}";
        }
    }

    public JsonNode PaymentMethods(long id, string integrationMode, ISet<string> expand)
    {
        if (integrationMode is not ("paymentPage" or "lightbox" or "iframe"))
            throw Invalid("integrationMode", "The integration mode must be paymentPage, lightbox or iframe.");
        lock (_lock)
            return new JsonArray(Payable(Transaction(id)).Select(c => (JsonNode)ConfigurationJson(c, expand.Contains("paymentMethod"))).ToArray());
    }

    public JsonNode CompleteOnline(long id)
    {
        lock (_lock)
        {
            var tx = Transaction(id);
            if (tx.State != "AUTHORIZED")
                throw new StubError(409, $"Transaction {id} is {tx.State}; only an authorized transaction can be completed.");
            Complete(tx);
            return Operation(tx, true);
        }
    }

    public JsonNode VoidOnline(long id)
    {
        lock (_lock)
        {
            var tx = Transaction(id);
            if (tx.State != "AUTHORIZED")
                throw new StubError(409, $"Transaction {id} is {tx.State}; only an authorized transaction can be voided.");
            SetState(tx, "VOIDED");
            return Operation(tx, false);
        }
    }

    #endregion

    #region Refunds

    public JsonNode CreateRefund(JsonObject body)
    {
        var externalId = Text(body["externalId"]);
        if (string.IsNullOrWhiteSpace(externalId))
            throw Invalid("externalId", "The external id is required.");
        var type = Text(body["type"]);
        if (!RefundTypes.Contains(type))
            throw Invalid("type", $"Unknown refund type '{type}'.");
        var transactionId = Number(body["transaction"]) ?? Number(body["transaction"]?["id"]) ?? throw Invalid("transaction", "The transaction is required.");

        lock (_lock)
        {
            var earlier = _refunds.Values.FirstOrDefault(r => r.ExternalId == externalId);
            if (earlier != null)
                return earlier.ToJson(_transactions[earlier.TransactionId], _o.SpaceId);

            var tx = Transaction((long)transactionId);
            var hasAmount = body["amount"] != null;
            var reductions = body["reductions"] as JsonArray;
            if (hasAmount == reductions is { Count: > 0 })
                throw Invalid("amount", "Exactly one of amount and reductions must be given.");
            if (tx.State is not ("COMPLETED" or "FULFILL"))
                throw Invalid("transaction", $"Transaction {tx.Id} is {tx.State}; only a completed transaction can be refunded.");
            var amount = hasAmount
                ? Round(Number(body["amount"]) ?? throw Invalid("amount", "The amount must be a number."), tx.Currency)
                : Reduce(tx, reductions);
            if (amount <= 0)
                throw Invalid("amount", "The refund amount must be positive.");
            var refundable = tx.Completed - tx.Refunded;
            if (amount > refundable)
                throw Invalid("amount", $"The refund amount {amount} exceeds the refundable amount {refundable} {tx.Currency}.");

            var now = DateTime.UtcNow;
            // A refund is stored as SUCCESSFUL at once, with SucceededOn equal to CreatedOn, so
            // the listeners receive just that one state for it. The real service can hold a refund
            // in intermediate states before it ends.
            var refund = new Refund
            {
                Id = ++_nextId, State = "SUCCESSFUL", Amount = amount, ExternalId = externalId, Type = type, TransactionId = tx.Id,
                MerchantReference = Text(body["merchantReference"]), MetaData = body["metaData"]?.DeepClone() ?? new JsonObject(),
                Reductions = reductions?.DeepClone() ?? new JsonArray(), CreatedOn = now, SucceededOn = now
            };
            _refunds[refund.Id] = refund;
            tx.Refunded += amount;
            _log.LogInformation("Refund {Id} of transaction {Tx}: {Amount} {Currency} SUCCESSFUL", refund.Id, tx.Id, amount, tx.Currency);
            Notify(RefundEntity, "Refund", refund.Id, refund.State);
            return refund.ToJson(tx, _o.SpaceId);
        }
    }

    public JsonNode ReadRefund(long id)
    {
        lock (_lock)
            return _refunds.TryGetValue(id, out var refund)
                ? refund.ToJson(_transactions[refund.TransactionId], _o.SpaceId)
                : throw new StubError(404, $"Refund {id} does not exist in space {_o.SpaceId}.");
    }

    static decimal Reduce(Tx tx, JsonArray reductions)
    {
        var sum = 0m;
        foreach (var node in reductions)
        {
            var uniqueId = Text(node?["lineItemUniqueId"]);
            var line = tx.Lines.FirstOrDefault(l => uniqueId != null && l.UniqueId == uniqueId)
                ?? throw Invalid("reductions", $"Unknown line item '{uniqueId}'.");
            var quantity = Number(node["quantityReduction"]) ?? 0;
            var unitPrice = Number(node["unitPriceReduction"]) ?? 0;
            if (quantity < 0 || quantity > line.Quantity || unitPrice < 0 || unitPrice > Math.Abs(line.UnitPrice))
                throw Invalid("reductions", $"The reduction of line item '{uniqueId}' is out of range.");
            sum += quantity * line.UnitPrice + unitPrice * (line.Quantity - quantity);
        }
        return Round(sum, tx.Currency);
    }

    #endregion

    #region Configurations, webhook URLs and listeners

    public JsonNode Configurations(long startId, int limit, ISet<string> expand) =>
        Page(_o.PaymentMethodConfigurations.OrderBy(c => c.Id).Select(c => (c.Id, (Func<JsonNode>)(() => ConfigurationJson(c, expand.Contains("paymentMethod"))))), startId, limit);

    public JsonNode WebhookUrls(long startId, int limit)
    {
        lock (_lock)
            return Page(_urls.Values.Select(u => (u.Id, (Func<JsonNode>)u.ToJson)), startId, limit);
    }

    public JsonNode WebhookListeners(long startId, int limit, ISet<string> expand)
    {
        lock (_lock)
            return Page(_listeners.Values.Select(l => (l.Id, (Func<JsonNode>)(() => l.ToJson(expand.Contains("url") ? _urls[l.UrlId] : null)))), startId, limit);
    }

    public JsonNode CreateWebhookUrl(JsonObject body)
    {
        var url = Text(body["url"]);
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw Invalid("url", "An absolute http(s) URL is required.");
        var name = Text(body["name"]);
        if (string.IsNullOrWhiteSpace(name))
            throw Invalid("name", "The name is required.");
        var state = Choice(body, "state", "ACTIVE", "ACTIVE", "INACTIVE");
        lock (_lock)
        {
            var hook = new HookUrl { Id = ++_nextId, Url = url, Name = name, State = state, Version = 1 };
            _urls[hook.Id] = hook;
            return hook.ToJson();
        }
    }

    public JsonNode CreateWebhookListener(JsonObject body)
    {
        var entity = Number(body["entity"]);
        if (entity is not (TransactionEntity or RefundEntity))
            throw Invalid("entity", $"Unknown entity {body["entity"]?.ToJsonString()}.");
        var name = Text(body["name"]);
        if (string.IsNullOrWhiteSpace(name))
            throw Invalid("name", "The name is required.");
        var state = Choice(body, "state", "ACTIVE", "ACTIVE", "INACTIVE");
        var urlId = Number(body["url"]) ?? Number(body["url"]?["id"]) ?? 0;
        lock (_lock)
        {
            if (!_urls.ContainsKey((long)urlId))
                throw Invalid("url", $"Webhook URL {urlId} does not exist.");
            var listener = new Listener
            {
                Id = ++_nextId, Name = name, State = state, Entity = (long)entity, UrlId = (long)urlId, Version = 1,
                EntityStates = (body["entityStates"] as JsonArray)?.Select(s => Text(s)).Where(s => s != null).ToList() ?? new List<string>(),
                NotifyEveryChange = Flag(body["notifyEveryChange"]), EnablePayloadSignatureAndState = Flag(body["enablePayloadSignatureAndState"])
            };
            _listeners[listener.Id] = listener;
            return listener.ToJson(null);
        }
    }

    public string PublicKey(string keyId) =>
        keyId == _o.SpaceId.ToString(CultureInfo.InvariantCulture)
            ? Convert.ToBase64String(_signingKey.ExportSubjectPublicKeyInfo())
            : throw new StubError(404, $"Signature key {keyId} does not exist.");

    static JsonObject Page(IEnumerable<(long Id, Func<JsonNode> Json)> items, long startId, int limit)
    {
        var after = items.Where(i => i.Id > startId).ToList();
        return new JsonObject
        {
            ["data"] = new JsonArray(after.Take(limit).Select(i => i.Json()).ToArray()),
            ["continue"] = after.Count > limit
        };
    }

    JsonObject ConfigurationJson(StubPaymentMethodConfiguration c, bool expandMethod) => new()
    {
        ["id"] = c.Id,
        ["linkedSpaceId"] = _o.SpaceId,
        ["name"] = c.Name,
        ["state"] = c.State,
        ["sortOrder"] = c.SortOrder,
        ["resolvedTitle"] = new JsonObject { ["en-US"] = c.Name },
        ["resolvedImageUrl"] = $"{PagesBase()}/assets/payment-method/{c.Id}.svg",
        ["paymentMethod"] = expandMethod ? new JsonObject { ["id"] = c.PaymentMethodId, ["name"] = c.PaymentMethodName } : c.PaymentMethodId
    };

    #endregion

    #region Hosted payment page

    public PaymentPageView PageView(long spaceId, long id, string token, long? preselected)
    {
        lock (_lock)
        {
            var tx = PageTransaction(spaceId, id, token);
            if (tx.State is not ("PENDING" or "CONFIRMED"))
                return new PaymentPageView { Redirect = Text(tx.Echo["failedUrl"]) ?? "" };
            var payable = Payable(tx).ToList();
            if (payable.Any(c => c.Id == preselected))
                payable = payable.Where(c => c.Id == preselected).ToList();
            return new PaymentPageView
            {
                TransactionId = tx.Id, MerchantReference = Text(tx.Echo["merchantReference"]),
                Amount = tx.Authorization.ToString("F" + Decimals(tx.Currency), CultureInfo.InvariantCulture), Currency = tx.Currency, Configurations = payable
            };
        }
    }

    /// <summary>pay / decline / cancel; returns the URL to send the shopper to (null when the transaction has none) and the new state.</summary>
    public (string Redirect, string State) PageAction(long spaceId, long id, string token, string action, long configurationId)
    {
        lock (_lock)
        {
            var tx = PageTransaction(spaceId, id, token);
            if (tx.State is not ("PENDING" or "CONFIRMED"))
                return (Text(tx.Echo["failedUrl"]), tx.State);
            switch (action)
            {
                case "pay":
                    var configuration = Payable(tx).FirstOrDefault(c => c.Id == configurationId)
                        ?? throw new StubError(400, $"Payment method configuration {configurationId} is not available for this transaction.");
                    Pay(tx, configuration);
                    return (Text(tx.Echo["successUrl"]), tx.State);
                case "decline":
                    Fail(tx, "The payment was declined.");
                    return (Text(tx.Echo["failedUrl"]), tx.State);
                case "cancel":
                    Fail(tx, "The customer cancelled the payment.");
                    return (Text(tx.Echo["failedUrl"]), tx.State);
                default:
                    throw new StubError(400, $"Unknown action '{action}'.");
            }
        }
    }

    public string PageUrlFor(long spaceId, long id, string token)
    {
        lock (_lock)
            return PageUrl(PageTransaction(spaceId, id, token));
    }

    Tx PageTransaction(long spaceId, long id, string token)
    {
        if (spaceId != _o.SpaceId || !_transactions.TryGetValue(id, out var tx) || tx.SecurityToken != token)
            throw new StubError(404, "This payment page does not exist.");
        CheckTimeout(tx);
        return tx;
    }

    string PageUrl(Tx tx) => $"{PagesBase()}/s/{_o.SpaceId}/payment/transaction/pay?id={tx.Id}&securityToken={tx.SecurityToken}";

    IEnumerable<StubPaymentMethodConfiguration> Payable(Tx tx) =>
        _o.PaymentMethodConfigurations.Where(c => c.State == "ACTIVE" && (tx.Allowed.Count == 0 || tx.Allowed.Contains(c.Id))).OrderBy(c => c.SortOrder);

    #endregion

    #region State machine

    Tx Transaction(long id)
    {
        if (!_transactions.TryGetValue(id, out var tx))
            throw new StubError(404, $"Transaction {id} does not exist in space {_o.SpaceId}.");
        CheckTimeout(tx);
        return tx;
    }

    /// <summary>
    /// The timeout is only checked when something looks up the transaction through Transaction or
    /// PageTransaction. An unpaid transaction therefore turns FAILED, and its webhook goes out,
    /// only on the next read after TimeoutOn. The real service fails a transaction on its own once
    /// its authorization time runs out.
    /// </summary>
    void CheckTimeout(Tx tx)
    {
        if (tx.State is "PENDING" or "CONFIRMED" or "PROCESSING" && DateTime.UtcNow > tx.TimeoutOn)
            Fail(tx, "The transaction was not authorized in time.");
    }

    /// <summary>
    /// Authorization here cannot be refused. Any configuration the page offers moves the
    /// transaction straight from PROCESSING to AUTHORIZED, and no processor is contacted. A
    /// declined payment can only be produced through the page's decline action.
    /// </summary>
    void Pay(Tx tx, StubPaymentMethodConfiguration configuration)
    {
        if (tx.State == "PENDING")
            SetState(tx, "CONFIRMED");
        SetState(tx, "PROCESSING");
        tx.PaidWith = configuration;
        tx.AuthorizedOn = DateTime.UtcNow;
        SetState(tx, "AUTHORIZED");
        if (tx.CompletionBehavior != "COMPLETE_DEFERRED")
            Complete(tx);
    }

    void Complete(Tx tx)
    {
        tx.Completed = tx.Authorization;
        tx.CompletedOn = DateTime.UtcNow;
        SetState(tx, "COMPLETED");
        SetState(tx, "FULFILL");
    }

    void Fail(Tx tx, string reason)
    {
        tx.FailedOn = DateTime.UtcNow;
        tx.FailureReason = new JsonObject { ["id"] = 1, ["name"] = new JsonObject { ["en-US"] = "Failed" }, ["description"] = new JsonObject { ["en-US"] = reason } };
        tx.UserFailureMessage = reason;
        SetState(tx, "FAILED");
    }

    void SetState(Tx tx, string state)
    {
        tx.State = state;
        tx.Version++;
        _log.LogInformation("Transaction {Id} -> {State}", tx.Id, state);
        Notify(TransactionEntity, "Transaction", tx.Id, state);
    }

    JsonObject Operation(Tx tx, bool completion)
    {
        var now = Date(DateTime.UtcNow);
        var operation = new JsonObject
        {
            ["id"] = ++_nextId, ["linkedSpaceId"] = _o.SpaceId, ["state"] = "SUCCESSFUL", ["linkedTransaction"] = tx.Id,
            ["mode"] = "ONLINE", ["createdOn"] = now, ["succeededOn"] = now
        };
        if (completion)
        {
            operation["amount"] = tx.Completed;
            operation["lastCompletion"] = true;
        }
        return operation;
    }

    #endregion

    #region Webhooks

    //called under the lock on every state change; deliveries leave in the background
    void Notify(long entity, string technicalName, long entityId, string state)
    {
        foreach (var listener in _listeners.Values)
        {
            if (listener.State != "ACTIVE" || listener.Entity != entity
                || !(listener.NotifyEveryChange || listener.EntityStates.Any(s => string.Equals(s, state, StringComparison.OrdinalIgnoreCase)))
                || !_urls.TryGetValue(listener.UrlId, out var url) || url.State != "ACTIVE")
                continue;
            var payload = new JsonObject
            {
                ["eventId"] = ++_nextEventId, ["entityId"] = entityId, ["listenerEntityId"] = entity, ["listenerEntityTechnicalName"] = technicalName,
                ["spaceId"] = _o.SpaceId, ["webhookListenerId"] = listener.Id, ["timestamp"] = Date(DateTime.UtcNow)
            };
            string signature = null;
            if (listener.EnablePayloadSignatureAndState)
                payload["state"] = state;
            var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
            if (listener.EnablePayloadSignatureAndState)
                signature = $"algorithm=SHA256withECDSA, keyId={_o.SpaceId}, signature=" +
                    Convert.ToBase64String(_signingKey.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            _hooks.Enqueue(url.Url, body, signature);
        }
    }

    #endregion

    #region JSON helpers

    public static string Date(DateTime? value) => value?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>A string value, or the JSON text of a number / boolean.</summary>
    public static string Text(JsonNode node) =>
        node is JsonValue value ? value.TryGetValue<string>(out var s) ? s : value.ToJsonString() : null;

    public static decimal? Number(JsonNode node) =>
        node is JsonValue value && value.TryGetValue<decimal>(out var d) ? d : null;

    static bool Flag(JsonNode node) => node is JsonValue value && value.TryGetValue<bool>(out var b) && b;

    static decimal Round(decimal amount, string currency) => Math.Round(amount, Decimals(currency), MidpointRounding.AwayFromZero);

    //ISO 4217 minor units: the currencies without or with three decimals, 2 for the rest
    static int Decimals(string currency) =>
        ZeroDecimalCurrencies.Contains(currency) ? 0 : ThreeDecimalCurrencies.Contains(currency) ? 3 : 2;

    static StubError Invalid(string field, string message) => new(422, message, field);

    static string Choice(JsonObject body, string field, string fallback, params string[] allowed)
    {
        if (body[field] == null)
            return fallback;
        var value = Text(body[field]);
        return allowed.Contains(value) ? value : throw Invalid(field, $"'{value}' is not a valid value of {field}.");
    }

    static List<Line> ReadLines(JsonNode node, string currency)
    {
        if (node is not JsonArray items || items.Count == 0)
            throw Invalid("lineItems", "At least one line item is required.");
        var lines = new List<Line>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i] as JsonObject ?? throw Invalid($"lineItems[{i}]", "A line item must be an object.");
            var name = Text(item["name"]);
            var quantity = Number(item["quantity"]);
            var amount = Number(item["amountIncludingTax"]);
            var type = Text(item["type"]);
            if (string.IsNullOrWhiteSpace(name))
                throw Invalid($"lineItems[{i}].name", "The line item name is required.");
            if (quantity is not > 0)
                throw Invalid($"lineItems[{i}].quantity", "The line item quantity must be positive.");
            if (amount == null)
                throw Invalid($"lineItems[{i}].amountIncludingTax", "The line item amount is required.");
            if (!LineTypes.Contains(type))
                throw Invalid($"lineItems[{i}].type", $"'{type}' is not a valid line item type.");
            var rounded = Round(amount.Value, currency);
            lines.Add(new Line
            {
                UniqueId = Text(item["uniqueId"]), Name = name, Quantity = quantity.Value, Type = type, Sku = Text(item["sku"]), Currency = currency,
                Amount = type == "DISCOUNT" ? -Math.Abs(rounded) : rounded,
                Taxes = item["taxes"] as JsonArray, ShippingRequired = item["shippingRequired"]
            });
        }
        return lines;
    }

    #endregion

    #region Entities

    sealed class Line
    {
        public string UniqueId, Name, Type, Sku, Currency;
        public decimal Quantity, Amount;
        public JsonArray Taxes;
        public JsonNode ShippingRequired;
        public decimal UnitPrice => Math.Round(Amount / Quantity, 8);

        public JsonObject ToJson()
        {
            var rate = Taxes?.Sum(t => Number(t?["rate"]) ?? 0) ?? 0;
            var excluding = Round(Amount / (1 + rate / 100m), Currency);
            return new JsonObject
            {
                ["uniqueId"] = UniqueId, ["name"] = Name, ["quantity"] = Quantity, ["amountIncludingTax"] = Amount, ["amountExcludingTax"] = excluding,
                ["unitPriceIncludingTax"] = UnitPrice, ["type"] = Type, ["sku"] = Sku, ["taxes"] = Taxes?.DeepClone() ?? new JsonArray(),
                ["taxAmount"] = Amount - excluding, ["shippingRequired"] = ShippingRequired?.DeepClone()
            };
        }
    }

    sealed class Tx
    {
        public long Id;
        public int Version;
        public string State, Currency, CompletionBehavior, Environment, SecurityToken, UserFailureMessage;
        public JsonObject Echo, FailureReason;
        public List<Line> Lines;
        public List<long> Allowed;
        public decimal Authorization, Completed, Refunded;
        public DateTime CreatedOn, TimeoutOn;
        public DateTime? AuthorizedOn, CompletedOn, FailedOn;
        public StubPaymentMethodConfiguration PaidWith;

        public JsonObject ToJson(long spaceId)
        {
            var json = new JsonObject { ["id"] = Id, ["linkedSpaceId"] = spaceId };
            foreach (var field in Echo)
                json[field.Key] = field.Value?.DeepClone();
            json["version"] = Version;
            json["state"] = State;
            json["currency"] = Currency;
            json["completionBehavior"] = CompletionBehavior;
            json["metaData"] ??= new JsonObject();
            json["authorizationAmount"] = Authorization;
            json["completedAmount"] = Completed;
            json["refundedAmount"] = Refunded;
            json["totalSettledAmount"] = Completed - Refunded;
            json["lineItems"] = new JsonArray(Lines.Select(l => (JsonNode)l.ToJson()).ToArray());
            json["allowedPaymentMethodConfigurations"] = new JsonArray(Allowed.Select(a => (JsonNode)a).ToArray());
            json["environment"] = Environment;
            json["authorizationEnvironment"] = AuthorizedOn != null ? Environment : null;
            json["createdOn"] = Date(CreatedOn);
            json["authorizedOn"] = Date(AuthorizedOn);
            json["completedOn"] = Date(CompletedOn);
            json["failedOn"] = Date(FailedOn);
            json["authorizationTimeoutOn"] = Date(TimeoutOn);
            json["completionTimeoutOn"] = Date(AuthorizedOn?.AddDays(7));
            json["endOfLife"] = Date(CreatedOn.AddDays(30));
            json["failureReason"] = FailureReason?.DeepClone();
            json["userFailureMessage"] = UserFailureMessage;
            if (PaidWith != null)
                json["paymentConnectorConfiguration"] = new JsonObject
                {
                    ["id"] = PaidWith.Id, ["name"] = PaidWith.Name + " (stand-in connector)",
                    ["paymentMethodConfiguration"] = new JsonObject
                    {
                        ["id"] = PaidWith.Id, ["name"] = PaidWith.Name, ["resolvedTitle"] = new JsonObject { ["en-US"] = PaidWith.Name },
                        ["paymentMethod"] = new JsonObject { ["id"] = PaidWith.PaymentMethodId, ["name"] = PaidWith.PaymentMethodName }
                    }
                };
            return json;
        }
    }

    sealed class Refund
    {
        public long Id, TransactionId;
        public string State, ExternalId, Type, MerchantReference;
        public decimal Amount;
        public JsonNode MetaData, Reductions;
        public DateTime CreatedOn;
        public DateTime? SucceededOn;

        public JsonObject ToJson(Tx tx, long spaceId) => new()
        {
            ["id"] = Id, ["linkedSpaceId"] = spaceId, ["state"] = State, ["amount"] = Amount, ["externalId"] = ExternalId, ["type"] = Type,
            ["merchantReference"] = MerchantReference, ["metaData"] = MetaData.DeepClone(), ["reductions"] = Reductions.DeepClone(),
            ["transaction"] = new JsonObject { ["id"] = tx.Id, ["currency"] = tx.Currency, ["state"] = tx.State },
            ["createdOn"] = Date(CreatedOn), ["succeededOn"] = Date(SucceededOn)
        };
    }

    sealed class HookUrl
    {
        public long Id;
        public int Version;
        public string Url, Name, State;

        public JsonNode ToJson() => new JsonObject { ["id"] = Id, ["url"] = Url, ["name"] = Name, ["state"] = State, ["version"] = Version };
    }

    sealed class Listener
    {
        public long Id, Entity, UrlId;
        public int Version;
        public string Name, State;
        public List<string> EntityStates;
        public bool NotifyEveryChange, EnablePayloadSignatureAndState;

        public JsonNode ToJson(HookUrl expandedUrl) => new JsonObject
        {
            ["id"] = Id, ["name"] = Name, ["state"] = State, ["entity"] = Entity,
            ["entityStates"] = new JsonArray(EntityStates.Select(s => (JsonNode)s).ToArray()),
            ["url"] = expandedUrl != null ? expandedUrl.ToJson() : UrlId,
            ["notifyEveryChange"] = NotifyEveryChange, ["enablePayloadSignatureAndState"] = EnablePayloadSignatureAndState, ["version"] = Version
        };
    }

    #endregion
}

/// <summary>One webhook delivery as it ended (status 0: not sent or no answer).</summary>
public sealed record WebhookDelivery(string Url, string Body, string Signature, int Status, int Attempts);

/// <summary>
/// Sends webhooks one after another in the background (up to 3 retries on a non-2xx answer) to the
/// stored URL as given, loopback targets only; tests await <see cref="WhenIdleAsync"/>.
/// </summary>
public sealed class WebhookDispatcher(StubOptions options, ILogger<WebhookDispatcher> log)
{
    //the targets are loopback hosts (checked before sending), whose certificates are self-made
    static readonly HttpClient Client = new(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = delegate { return true; } } })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    readonly object _lock = new();
    readonly ConcurrentQueue<WebhookDelivery> _deliveries = new();
    Task _tail = Task.CompletedTask;

    public IReadOnlyCollection<WebhookDelivery> Deliveries => _deliveries;

    public void Enqueue(string url, byte[] body, string signature)
    {
        lock (_lock)
            _tail = _tail.ContinueWith(_ => DeliverAsync(url, body, signature), TaskScheduler.Default).Unwrap();
    }

    /// <summary>Completes when every delivery queued so far (and any queued meanwhile) has ended.</summary>
    public async Task WhenIdleAsync()
    {
        while (true)
        {
            Task tail;
            lock (_lock)
                tail = _tail;
            await tail;
            lock (_lock)
                if (tail == _tail)
                    return;
        }
    }

    async Task DeliverAsync(string url, byte[] body, string signature)
    {
        int status = 0, attempts = 0;
        // Only http(s) targets on a loopback host are posted to. Any other stored URL is logged
        // and recorded with status 0 and 0 attempts, whereas the real service posts to the public
        // URL it was given.
        if (Uri.TryCreate(url, UriKind.Absolute, out var target) && target.IsLoopback && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
        {
            while (attempts < 4 && status is < 200 or > 299)
            {
                if (attempts > 0)
                    await Task.Delay(options.WebhookRetryDelayMilliseconds * attempts);
                attempts++;
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, target) { Content = new ByteArrayContent(body) };
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    if (signature != null)
                        request.Headers.TryAddWithoutValidation("x-signature", signature);
                    using var response = await Client.SendAsync(request);
                    status = (int)response.StatusCode;
                }
                catch (Exception e)
                {
                    status = 0;
                    log.LogWarning("Webhook to {Url} failed: {Message}", url, e.Message);
                }
            }
        }
        else
            log.LogWarning("Webhook URL {Url} is not a loopback http(s) URL; not sent.", url);

        var text = Encoding.UTF8.GetString(body);
        log.LogInformation("Webhook {Body} -> {Url}: HTTP {Status} after {Attempts} attempt(s)", text, url, status, attempts);
        _deliveries.Enqueue(new WebhookDelivery(url, text, signature, status, attempts));
    }
}
