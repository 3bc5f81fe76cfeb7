/*
 * Sends signed requests to the PostFinance Checkout REST API and turns the replies into typed
 * results. Each public operation builds a relative path with its id and query parameters, then
 * goes through SendAsync or SendWithExpandAsync to SendCoreAsync. SendCoreAsync checks the
 * credentials, signs a fresh MAC token, sends the request with a timeout, retries once on HTTP
 * 429, and then either throws a PostFinanceException built from the error body or returns a
 * deserialized object or a trimmed text value. List operations page through ListAsync with startId
 * and stop after a fixed number of pages. Diagnostic logging runs only when the debug flag was set
 * when the client was constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    /// <summary>
    /// Hand-rolled PostFinance Checkout REST client (nopCommerce: IHttpClientFactory + Newtonsoft.Json + existing ILogger).
    /// Every request is JWT-authenticated; delivery (space-scoped) endpoints carry an X-Space-Id request header.
    /// </summary>
    public partial class PostFinanceApiClient : IPostFinanceApiClient
    {
        #region Fields

        //one serializer configuration – shared across threads (creating one per call is an anti-pattern)
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        //operator-facing maxima for the diagnostic log
        private const int LogTruncateBodyLength = 20_000;
        /// <summary>
        /// Length limit for the fallback error message that BuildException takes from a non-JSON
        /// error body.
        /// </summary>
        private const int LogTruncateMessageLength = 300;

        private static readonly ConcurrentDictionary<string, bool> WarnedVersionKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Together with MaxListPages, this caps one list call at 5 × 100 = 500 entities.
        /// </summary>
        private const int ListPageSize = 100;
        //never page without bound
        private const int MaxListPages = 5;

        /// <summary>
        /// Static, so every instance shares it. SendAsync reads it once per call and passes it to
        /// token creation and to the debug log line, and a 429 retry reuses the value read for the
        /// first attempt.
        /// </summary>
        private static volatile bool _versionAsString;

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Copied from the settings once at construction, so changing showDebugInfo later does not
        /// change logging for an existing instance.
        /// </summary>
        private readonly bool _developerMode;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// The settings passed here only supply the debug flag. Credentials and space id come from
        /// the settings argument of each API call.
        /// </summary>
        public PostFinanceApiClient(IHttpClientFactory httpClientFactory,
            ILogger logger,
            PostFinanceCheckoutSettings postFinanceCheckoutSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _developerMode = postFinanceCheckoutSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        //diagnostic logging, only in debug mode
        private async Task LogToZendatraAsync(string message)
        {
            // Both checks are needed: debug mode can be on while no logger is available, and then
            // the message is dropped.
            if (!_developerMode || _zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        private static void ValidateSettings(PostFinanceCheckoutSettings settings)
        {
            // Runs before any network call. Ids of zero or less count as missing, and the error
            // carries 401 so callers treat it like a credential failure.
            if (settings == null || settings.SpaceId <= 0 || settings.ApplicationUserId <= 0 || string.IsNullOrWhiteSpace(settings.AuthenticationKey))
                throw new PostFinanceException(401, "MissingCredentials",
                    "PostFinance Checkout is not configured – set the space id, application user id and authentication key on the admin configuration page.");
        }

        //keeps diagnostic log entries readable and bounded (never throws)
        private static string Truncate(string value, int maxLength)
        {
            // Returns null or empty input unchanged, so a request without a body adds nothing to
            // the log line.
            if (string.IsNullOrEmpty(value))
                return value;

            // The value is trimmed before it is measured. For example, 20,005 characters after
            // trimming become the first 20,000 characters plus an ellipsis.
            value = value.Trim();
            return value.Length <= maxLength
                ? value
                : value[..maxLength] + "…";
        }

        //percent-encode a query value
        private static string Encode(string value)
        {
            // Null is encoded as an empty string, so encoding never throws on a missing value.
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private static string AppendQueryParameter(string path, string name, string value)
        {
            // A null or empty value leaves the path untouched. The separator depends on whether a
            // query already exists: "/transaction/read?id=5" with expand=x becomes
            // "/transaction/read?id=5&expand=x".
            return string.IsNullOrEmpty(value)
                ? path
                : path + (path.Contains('?') ? '&' : '?') + name + '=' + Encode(value);
        }

        /// <summary>
        /// Builds the path for id-based endpoints. PathWithId("/transaction/confirm?id=", 42,
        /// "&amp;failOnPossibleDuplicate=false") yields
        /// "/transaction/confirm?id=42&amp;failOnPossibleDuplicate=false". Invariant culture keeps
        /// the digits free of group separators.
        /// </summary>
        private static string PathWithId(string prefix, long id, string suffix = null)
        {
            // Rejects ids of zero or less with a 400-coded exception before anything is sent.
            if (id <= 0)
                throw new PostFinanceException(400, "InvalidArgument", $"Invalid PostFinance identifier {id}.");

            return prefix + id.ToString(CultureInfo.InvariantCulture) + suffix;
        }

        private Task<T> SendAsync<T>(HttpMethod method, string relativePath, object body, PostFinanceCheckoutSettings settings,
            bool spaceScoped = true, bool textResponse = false)
        {
            // The first attempt may retry once on 429. SendCoreAsync passes false for the second
            // attempt.
            return SendCoreAsync<T>(method, relativePath, body, settings, spaceScoped, textResponse, _versionAsString, true);
        }

        private Task<T> SendWithExpandAsync<T>(HttpMethod method, string relativePath, string expand, object body, PostFinanceCheckoutSettings settings)
        {
            // The expand parameter is appended after any query the path already has, and an empty
            // expand adds nothing.
            return SendAsync<T>(method, AppendQueryParameter(relativePath, "expand", expand), body, settings);
        }

        private async Task<T> SendCoreAsync<T>(HttpMethod method,
            string relativePath,
            object body,
            PostFinanceCheckoutSettings settings,
            bool spaceScoped,
            bool textResponse,
            bool versionAsString,
            bool allowRetryOn429)
        {
            ValidateSettings(settings);

            // The trailing slash of the base URL is trimmed, so every relative path must start
            // with "/".
            var uri = new Uri(PostFinanceCheckoutDefaults.ApiBaseUrl.TrimEnd('/') + relativePath);
            // A null body produces no request content. On a retry the whole method runs again, so
            // the body is serialized again.
            var json = body != null ? JsonConvert.SerializeObject(body, JsonSettings) : null;
            if (_developerMode)
            {
                // The authentication key is masked before it is written to the diagnostic log.
                await LogToZendatraAsync(
                    $"{PluginLog.Name} API {method} {uri} spaceId={(spaceScoped ? settings.SpaceId.ToString(CultureInfo.InvariantCulture) : "none")} applicationUserId={settings.ApplicationUserId} key={PostFinanceJwtHelper.MaskKey(settings.AuthenticationKey)}{(versionAsString ? " versionAsString" : string.Empty)}{Environment.NewLine}{Truncate(json, LogTruncateBodyLength)}");
            }

            HttpResponseMessage response;
            string raw;

            try
            {
                // The request is disposed when the try block ends. A retry re-enters this method,
                // so it builds a new request and a new token instead of resending this one.
                using var request = new HttpRequestMessage(method, uri);
                string token;

                try
                {
                    // The token is signed over the exact path and query, the HTTP method and the
                    // current time. Every query parameter must therefore be in place before this
                    // call, and each attempt is signed again.
                    token = PostFinanceJwtHelper.CreateToken(settings.ApplicationUserId, settings.AuthenticationKey,
                        uri.PathAndQuery, method.Method, DateTimeOffset.UtcNow, versionAsString);
                }
                catch (FormatException)
                {
                    // A FormatException from the helper means the key could not be read as Base64.
                    // It is reported as a 401 configuration error, not as a transport error.
                    throw new PostFinanceException(401, "InvalidCredentials",
                        $"{PluginLog.Name}: the authentication key is not valid Base64 – set it on the admin configuration page.");
                }

                request.Headers.TryAddWithoutValidation("x-mac-authorization", $"MAC {token}");
                if (spaceScoped)
                {
                    // Only space-scoped endpoints get the space header. The webhook public key
                    // lookup passes spaceScoped: false.
                    request.Headers.TryAddWithoutValidation("X-Space-Id", settings.SpaceId.ToString(CultureInfo.InvariantCulture));
                }
                if (textResponse)
                {
                    // For text endpoints text/plain is offered before JSON. JSON stays accepted so
                    // error envelopes can still be parsed.
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
                }
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.TryAddWithoutValidation("User-Agent", PostFinanceCheckoutDefaults.UserAgent);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                // Uses the nopCommerce default named client. The timeout below is applied per
                // request through its own cancellation token.
                var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
                // If the timeout expires, the cancellation exception falls into the general catch
                // below and is rethrown as an "unable to reach" PostFinanceException.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(PostFinanceCheckoutDefaults.RequestTimeoutSeconds));
                response = await client.SendAsync(request, timeoutCts.Token);
                raw = response.Content != null
                    ? await response.Content.ReadAsStringAsync()
                    : string.Empty;
            }
            catch (PostFinanceException)
            {
                // Rethrown unchanged so the credential error above is not wrapped as a transport
                // failure by the next catch.
                throw;
            }
            catch (Exception ex)
            {
                if (_developerMode)
                {
                    await LogToZendatraAsync(
                        $"{PluginLog.Name} API {method} {uri} transport error: {ex.Message}");
                }

                // Every other exception thrown while building, sending or reading is wrapped, with
                // the original kept as the inner exception.
                throw new PostFinanceException($"{PluginLog.Name}: unable to reach the PostFinance API – {ex.Message}", ex);
            }

            // The raw body has already been read as a string, so the status code is the only thing
            // still needed from the response.
            var statusCode = (int)response.StatusCode;
            if (_developerMode)
            {
                await LogToZendatraAsync(
                    $"{PluginLog.Name} API {method} {uri} -> HTTP {statusCode}{Environment.NewLine}{Truncate(raw, LogTruncateBodyLength)}");
            }

            //a bounded Retry-After reduces hammering of PostFinance on rate limiting
            if (statusCode == 429 && allowRetryOn429)
            {
                // Uses the delta form of Retry-After, capped at 10 seconds. A header of 30 seconds
                // waits 10. A missing header or a date-form header, where Delta is null, waits 2
                // seconds.
                var retryAfter = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (retryAfter > TimeSpan.FromSeconds(10))
                    retryAfter = TimeSpan.FromSeconds(10);
                if (retryAfter < TimeSpan.Zero)
                    retryAfter = TimeSpan.FromSeconds(2);

                // The 429 response is disposed before waiting, so no response stays open during
                // the delay.
                response.Dispose();
                await Task.Delay(retryAfter);
                // The retry passes allowRetryOn429 = false, so a second 429 reaches BuildException
                // instead of looping.
                return await SendCoreAsync<T>(method, relativePath, body, settings, spaceScoped, textResponse, versionAsString, false);
            }

            response.Dispose();
            // Error statuses throw before any deserialization, including for text endpoints.
            if (statusCode >= 400)
                throw BuildException(statusCode, raw, settings);

            // Callers that ask for object get default back and the body is ignored.
            if (typeof(T) == typeof(object))
                return default;

            //PostFinance sometimes returns a hyperlink (plain text) – return it as-is, trimmed even when quoted
            if (textResponse)
            {
                // A plain-text reply comes back trimmed. A JSON-quoted reply such as "abc" is
                // decoded to abc. If decoding fails, the surrounding quotes are stripped instead.
                var text = (raw ?? string.Empty).Trim();
                if (text.StartsWith("\"", StringComparison.Ordinal))
                {
                    try
                    {
                        text = JsonConvert.DeserializeObject<string>(text) ?? string.Empty;
                    }
                    catch
                    {
                        text = text.Trim('"');
                    }
                }
                return (T)(object)text.Trim();
            }

            // An empty or whitespace body returns default, which is null for the reference types
            // used here.
            if (string.IsNullOrWhiteSpace(raw))
                return default;

            try
            {
                // Uses the shared settings, so numbers parse as decimal and dates are read as UTC.
                // Any deserialization failure is wrapped as an invalid API response.
                return JsonConvert.DeserializeObject<T>(raw, JsonSettings);
            }
            catch (Exception ex)
            {
                throw new PostFinanceException($"{PluginLog.Name}: invalid API response – {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The error message comes from the JSON envelope's Message if there is one. Otherwise it
        /// falls back to fixed texts for 401, 403 and 404. For other codes it uses the truncated
        /// raw body, but only when that body was not parsed as JSON, so a parsed envelope without a
        /// message keeps an empty message.
        /// </summary>
        private static PostFinanceException BuildException(int statusCode, string raw, PostFinanceCheckoutSettings settings)
        {
            //PostFinance may return an HTML page (proxy / WAF); only parse JSON envelopes
            PostFinanceError error = null;
            try
            {
                // Only bodies starting with "{" are parsed, so HTML error pages go straight to the
                // fallback text.
                if (!string.IsNullOrWhiteSpace(raw) && raw.TrimStart().StartsWith("{", StringComparison.Ordinal))
                {
                    error = JsonConvert.DeserializeObject<PostFinanceError>(raw, JsonSettings);
                }
            }
            catch
            {
                //partial / non-JSON envelope
                error = null;
            }

            var message = error?.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = statusCode switch
                {
                    401 => "Invalid or expired PostFinance application user credentials.",
                    403 => $"The application user is not permitted to manage delivery space {settings?.SpaceId}.",
                    404 => "The requested PostFinance resource no longer exists.",
                    _ => error == null && !string.IsNullOrWhiteSpace(raw) ? Truncate(raw, LogTruncateMessageLength) : message
                };
            }

            // The raw body is kept on the exception together with the parsed code and field
            // errors.
            return new PostFinanceException(statusCode, error?.Code, message, error?.Errors, raw);
        }

        /// <summary>
        /// Returns the items plus whether the server reported more pages. A plain array never
        /// continues. An object such as {"data":[...],"continue":true} returns its data and true.
        /// Null or any other token type returns an empty list.
        /// </summary>
        private static (List<T> Items, bool MayContinue) ReadData<T>(JToken data)
        {
            //data is a plain array or a collection ({ "data": [...], "continue": true, ... })
            if (data == null || data.Type == JTokenType.Null)
                return (new List<T>(), false);

            // Uses the shared settings so list items deserialize the same way as single responses.
            var serializer = JsonSerializer.Create(JsonSettings);
            if (data is JArray plain)
                return (plain.ToObject<List<T>>(serializer) ?? new List<T>(), false);

            if (data is not JObject envelope)
                return (new List<T>(), false);

            var items = (envelope["data"] as JArray)?.ToObject<List<T>>(serializer) ?? new List<T>();
            // Continuation needs a real JSON boolean, so "continue": "true" as a string counts as
            // false.
            var mayContinue = envelope["continue"] is { Type: JTokenType.Boolean } && envelope["continue"].Value<bool>();
            return (items, mayContinue);
        }

        /// <summary>
        /// Each page asks for up to 100 items. When page one ends with id 250 and continue is true,
        /// the next request adds startId=250.
        /// </summary>
        private async Task<IList<T>> ListAsync<T>(string path, string expand, Func<T, long> idOf, PostFinanceCheckoutSettings settings)
        {
            //pages continue from the last entity's id while the response allows it – always on a capped page count
            var results = new List<T>();
            long? startId = null;
            for (var page = 0; page < MaxListPages; page++)
            {
                var requestPath = AppendQueryParameter(path, "limit", ListPageSize.ToString(CultureInfo.InvariantCulture));
                if (startId is > 0)
                {
                    requestPath = AppendQueryParameter(requestPath, "startId", startId.Value.ToString(CultureInfo.InvariantCulture));
                }

                var token = await SendWithExpandAsync<JToken>(HttpMethod.Get, requestPath, expand, null, settings);
                var (items, mayContinue) = ReadData<T>(token);
                // Null entries are dropped from the result. The id for the next page is still read
                // from the last item of the unfiltered page.
                results.AddRange(items.Where(i => i != null));
                // Stops when the server reports no further pages or when a page is empty.
                if (!mayContinue || !items.Any())
                    break;

                var nextStartId = idOf(items.Last());
                // Stops on an id of zero or less, or on an id equal to the current startId, so the
                // same page is never requested twice.
                if (nextStartId <= 0 || nextStartId == startId)
                    break;

                startId = nextStartId;
            }

            return results;
        }

        #endregion

        #region Methods

        public virtual async Task<PostFinanceTransaction> CreateTransactionAsync(PostFinanceTransactionCreate request,
            PostFinanceCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // The created transaction is returned with the same expansions as a read, so callers
            // get one shape for both.
            return await SendWithExpandAsync<PostFinanceTransaction>(HttpMethod.Post, "/transaction/create",
                PostFinanceCheckoutDefaults.ReadExpand, request, settings);
        }

        public virtual async Task<PostFinanceTransaction> GetTransactionAsync(long transactionId,
            PostFinanceCheckoutSettings settings)
        {
            return await SendWithExpandAsync<PostFinanceTransaction>(HttpMethod.Get, PathWithId("/transaction/read?id=", transactionId), PostFinanceCheckoutDefaults.ReadExpand, null, settings);
        }

        public virtual async Task<PostFinanceTransaction> ConfirmTransactionAsync(long transactionId,
            PostFinanceTransactionPending pending,
            PostFinanceCheckoutSettings settings)
        {
            if (pending == null)
                throw new ArgumentNullException(nameof(pending));

            // failOnPossibleDuplicate is always false here, and the response has no expansion.
            return await SendAsync<PostFinanceTransaction>(HttpMethod.Post, PathWithId("/transaction/confirm?id=", transactionId, "&failOnPossibleDuplicate=false"),
                pending, settings);
        }

        public virtual async Task<string> GetPaymentPageUrlAsync(long transactionId, PostFinanceCheckoutSettings settings)
        {
            // Requested as text so the returned URL comes back as a trimmed string rather than
            // JSON.
            return await SendAsync<string>(HttpMethod.Get, PathWithId("/transaction/paymentPageUrl?id=", transactionId), null, settings, textResponse: true);
        }

        public virtual async Task<string> GetLightboxJavaScriptUrlAsync(long transactionId, PostFinanceCheckoutSettings settings)
        {
            return await SendAsync<string>(HttpMethod.Get, PathWithId("/transaction/javascriptUrl?id=", transactionId), null, settings, textResponse: true);
        }

        public virtual async Task<IList<PostFinancePaymentMethodConfiguration>> GetTransactionPaymentMethodsAsync(long transactionId,
            string integrationMode,
            PostFinanceCheckoutSettings settings)
        {
            // expand is added before integrationMode, and a null or empty integrationMode is left
            // out. The result comes from one request with no paging, so a continuation flag is
            // ignored.
            var path = AppendQueryParameter(PathWithId("/transaction/paymentMethods?id=", transactionId), "expand", PostFinanceCheckoutDefaults.PaymentMethodConfigurationExpand);
            path = AppendQueryParameter(path, "integrationMode", integrationMode);
            var token = await SendAsync<JToken>(HttpMethod.Get, path, null, settings);
            return ReadData<PostFinancePaymentMethodConfiguration>(token).Items;
        }

        public virtual async Task<PostFinanceTransactionCompletion> CompleteOnlineAsync(long transactionId,
            PostFinanceCheckoutSettings settings)
        {
            // POST with no body; the transaction id is carried only in the query.
            return await SendAsync<PostFinanceTransactionCompletion>(HttpMethod.Post,
                PathWithId("/transaction/completeOnline?id=", transactionId), null, settings);
        }

        public virtual async Task<PostFinanceTransactionVoid> VoidOnlineAsync(long transactionId,
            PostFinanceCheckoutSettings settings)
        {
            return await SendAsync<PostFinanceTransactionVoid>(HttpMethod.Post,
                PathWithId("/transaction/voidOnline?id=", transactionId), null, settings);
        }

        public virtual async Task<PostFinanceRefund> CreateRefundAsync(PostFinanceRefundCreate request,
            PostFinanceCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // The created refund is returned with the same expansions as GetRefundAsync.
            return await SendWithExpandAsync<PostFinanceRefund>(HttpMethod.Post, "/refund/refund",
                PostFinanceCheckoutDefaults.RefundExpand, request, settings);
        }

        public virtual async Task<PostFinanceRefund> GetRefundAsync(long refundId, PostFinanceCheckoutSettings settings)
        {
            return await SendWithExpandAsync<PostFinanceRefund>(HttpMethod.Get, PathWithId("/refund/read?id=", refundId), PostFinanceCheckoutDefaults.RefundExpand, null, settings);
        }

        public virtual async Task<IList<PostFinancePaymentMethodConfiguration>> GetPaymentMethodConfigurationsAsync(PostFinanceCheckoutSettings settings)
        {
            // Paged through ListAsync, so at most 500 configurations are returned.
            return await ListAsync<PostFinancePaymentMethodConfiguration>("/payment/paymentMethodConfiguration/all",
                null, m => m.Id, settings);
        }

        public virtual async Task<IList<PostFinanceWebhookUrl>> GetWebhookUrlsAsync(PostFinanceCheckoutSettings settings)
        {
            return await ListAsync<PostFinanceWebhookUrl>("/webhook/url/all",
                null, u => u.Id, settings);
        }

        public virtual async Task<PostFinanceWebhookUrl> CreateWebhookUrlAsync(PostFinanceWebhookUrlCreate request,
            PostFinanceCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return await SendAsync<PostFinanceWebhookUrl>(HttpMethod.Post, "/webhook/url/create", request, settings);
        }

        public virtual async Task<IList<PostFinanceWebhookListener>> GetWebhookListenersAsync(PostFinanceCheckoutSettings settings)
        {
            // The only list call with an expansion; the expand parameter is appended after limit
            // and startId on each page.
            return await ListAsync<PostFinanceWebhookListener>("/webhook/listener/all",
                PostFinanceCheckoutDefaults.WebhookListenerExpand, l => l.Id, settings);
        }

        public virtual async Task<PostFinanceWebhookListener> CreateWebhookListenerAsync(PostFinanceWebhookListenerCreate request,
            PostFinanceCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return await SendAsync<PostFinanceWebhookListener>(HttpMethod.Post, "/webhook/listener/create",
                request, settings);
        }

        public virtual async Task<string> GetWebhookPublicKeyAsync(string keyId, PostFinanceCheckoutSettings settings)
        {
            //the key arrives as text – request text/plain, not JSON
            if (!PostFinanceWebhookSignatureHelper.IsValidKeyId(keyId))
                throw new PostFinanceException(400, "InvalidArgument",
                    $"{PluginLog.Name}: webhook signature key id has an invalid format.");

            // The key id is trimmed and percent-encoded into the path. The request carries no
            // space header and expects a text reply.
            return await SendAsync<string>(HttpMethod.Get,
                "/webhook/signature/key/" + Uri.EscapeDataString(keyId.Trim()), null, settings, spaceScoped: false,
                textResponse: true);
        }

        #endregion
    }
}
