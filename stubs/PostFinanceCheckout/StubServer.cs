// Stand-in for the PostFinance Checkout REST API (no real payments): a loopback server that answers
// the calls the plugin's API client makes (MAC-signed, space-scoped), serves the shopper pages (hosted
// payment page, lightbox script) over https with a certificate made at start, and keeps all state in
// memory (StubStore.cs).
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration.Memory;

namespace PostFinanceCheckout.Stub;

/// <summary>Settings of the stand-in: section "PostFinanceStub" of appsettings.json.</summary>
public sealed class StubOptions
{
    public const string Section = "PostFinanceStub";
    /// <summary>API listener (http); the port may be 0 for a free one.</summary>
    public string ApiUrl { get; set; } = "http://127.0.0.1:5081";
    /// <summary>Shopper pages listener (https, self-signed); the port may be 0.</summary>
    public string PagesUrl { get; set; } = "https://127.0.0.1:5443";
    /// <summary>Base of the page URLs handed out; empty = the actual https address.</summary>
    public string PublicPagesBaseUrl { get; set; }
    public long SpaceId { get; set; }
    /// <summary>Spaces that exist but the application user is not assigned to (403).</summary>
    public List<long> OtherSpaceIds { get; set; } = new();
    public long ApplicationUserId { get; set; }
    public string AuthenticationKey { get; set; }
    public string DefaultEnvironment { get; set; } = "TEST";
    public int AuthorizationTimeoutMinutes { get; set; } = 60;
    public int WebhookRetryDelayMilliseconds { get; set; } = 500;
    public List<StubPaymentMethodConfiguration> PaymentMethodConfigurations { get; set; } = new();
}

public sealed class StubPaymentMethodConfiguration
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string State { get; set; } = "ACTIVE";
    public int SortOrder { get; set; }
    public long PaymentMethodId { get; set; }
    public string PaymentMethodName { get; set; }
}

/// <summary>An API error answered with the error envelope.</summary>
public sealed class StubError(int status, string message, string field = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Field { get; } = field;
}

public static class StubServer
{
    /// <summary>
    /// Builds the stand-in (not started). <paramref name="configure"/> adds configuration on top of
    /// the embedded appsettings.json, e.g. other ports ("PostFinanceStub:ApiUrl" = "http://127.0.0.1:0").
    /// After StartAsync, <see cref="ApiAddress"/> and <see cref="PagesAddress"/> give the bound
    /// addresses and the <see cref="WebhookDispatcher"/> service awaits pending webhook deliveries.
    /// </summary>
    public static WebApplication Build(string[] args, Action<IConfigurationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(args ?? []);
        builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource { InitialData = EmbeddedSettings() });
        configure?.Invoke(builder.Configuration);
        var options = builder.Configuration.GetSection(StubOptions.Section).Get<StubOptions>() ?? new StubOptions();

        // The real service presents a publicly trusted certificate, but this one is self-signed.
        // It is made anew at every start and is valid from a day back for one year, so a client
        // must trust it or skip the check for the pages listener.
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // A listener whose URL is http gets no TLS, so the API here answers in plain http,
            // unlike the public API, which is reached over https.
            Listen(kestrel, options.ApiUrl, certificate);
            Listen(kestrel, options.PagesUrl, certificate);
        });
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<WebhookDispatcher>();
        builder.Services.AddSingleton<StubStore>();

        var app = builder.Build();
        Map(app, options, app.Services.GetRequiredService<StubStore>());
        return app;
    }

    /// <summary>The bound API address (http), once started.</summary>
    public static string ApiAddress(WebApplication app) => app.Urls.First(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase));

    /// <summary>The bound shopper pages address (https), once started.</summary>
    public static string PagesAddress(WebApplication app) => app.Urls.First(u => u.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    static IEnumerable<KeyValuePair<string, string>> EmbeddedSettings()
    {
        using var stream = typeof(StubServer).Assembly.GetManifestResourceStream("PostFinanceCheckout.Stub.appsettings.json");
        return stream == null ? [] : new ConfigurationBuilder().AddJsonStream(stream).Build().AsEnumerable().ToList();
    }

    static void Listen(KestrelServerOptions kestrel, string url, X509Certificate2 certificate)
    {
        var uri = new Uri(url);
        //loopback only, whatever host the setting names
        kestrel.Listen(IPAddress.Loopback, uri.Port, listen =>
        {
            if (uri.Scheme == Uri.UriSchemeHttps)
                listen.UseHttps(certificate);
        });
    }

    static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    static void Map(WebApplication app, StubOptions o, StubStore store)
    {
        store.PagesBase = () => string.IsNullOrWhiteSpace(o.PublicPagesBaseUrl) ? PagesAddress(app) : o.PublicPagesBaseUrl.TrimEnd('/');

        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }
            try
            {
                Authenticate(context, o);
                await next();
            }
            catch (StubError e)
            {
                await Error(e).ExecuteAsync(context);
            }
        });

        var api = app.MapGroup("/api");
        api.MapPost("/transaction/create", async (HttpRequest r) => Json(store.CreateTransaction(await Body(r))));
        api.MapGet("/transaction/read", (HttpRequest r) => Json(store.ReadTransaction(Id(r))));
        api.MapPost("/transaction/confirm", async (HttpRequest r) => Json(store.Confirm(Id(r), await Body(r))));
        api.MapGet("/transaction/paymentPageUrl", (HttpRequest r) => Results.Text(store.PaymentPageUrl(Id(r)), "text/plain", Encoding.UTF8));
        api.MapGet("/transaction/javascriptUrl", (HttpRequest r) => Results.Text(store.JavascriptUrl(Id(r)), "text/plain", Encoding.UTF8));
        api.MapGet("/transaction/paymentMethods", (HttpRequest r) => Json(store.PaymentMethods(Id(r), r.Query["integrationMode"], Expand(r))));
        api.MapPost("/transaction/completeOnline", (HttpRequest r) => Json(store.CompleteOnline(Id(r))));
        api.MapPost("/transaction/voidOnline", (HttpRequest r) => Json(store.VoidOnline(Id(r))));
        api.MapPost("/refund/refund", async (HttpRequest r) => Json(store.CreateRefund(await Body(r))));
        api.MapGet("/refund/read", (HttpRequest r) => Json(store.ReadRefund(Id(r))));
        api.MapGet("/payment/paymentMethodConfiguration/all", (HttpRequest r) => Json(store.Configurations(StartId(r), Limit(r), Expand(r))));
        api.MapGet("/webhook/url/all", (HttpRequest r) => Json(store.WebhookUrls(StartId(r), Limit(r))));
        api.MapPost("/webhook/url/create", async (HttpRequest r) => Json(store.CreateWebhookUrl(await Body(r))));
        api.MapGet("/webhook/listener/all", (HttpRequest r) => Json(store.WebhookListeners(StartId(r), Limit(r), Expand(r))));
        api.MapPost("/webhook/listener/create", async (HttpRequest r) => Json(store.CreateWebhookListener(await Body(r))));
        api.MapGet("/webhook/signature/key/{keyId}", (string keyId) => Results.Text(store.PublicKey(keyId), "text/plain", Encoding.UTF8));
        api.MapFallback(() => Error(new StubError(404, "No such endpoint.")));

        //shopper pages
        app.MapGet("/s/{spaceId:long}/payment/transaction/pay", (long spaceId, HttpRequest r) => Page(() =>
        {
            var view = store.PageView(spaceId, Id(r), r.Query["securityToken"], LongQuery(r, "paymentMethodConfigurationId"));
            return view.Redirect != null ? Results.Redirect(view.Redirect) : Results.Content(PageHtml(view), "text/html", Encoding.UTF8);
        }));
        app.MapPost("/s/{spaceId:long}/payment/transaction/pay", async (long spaceId, HttpRequest r) =>
        {
            var form = r.HasFormContentType ? await r.ReadFormAsync() : null;
            return Page(() =>
            {
                long.TryParse(form?["paymentMethodConfigurationId"], NumberStyles.None, CultureInfo.InvariantCulture, out var configurationId);
                var action = string.IsNullOrEmpty(form?["action"]) ? "pay" : form["action"].ToString();
                var (redirect, state) = store.PageAction(spaceId, Id(r), r.Query["securityToken"], action, configurationId);
                return redirect != null ? Results.Redirect(redirect) : Results.Text($"Transaction {Id(r)} is {state}.", "text/plain", Encoding.UTF8);
            });
        });
        app.MapGet("/assets/payment/lightbox-checkout-handler.js", (HttpRequest r) => Page(() =>
        {
            var pageUrl = store.PageUrlFor(LongQuery(r, "spaceId") ?? 0, LongQuery(r, "transactionId") ?? 0, r.Query["securityToken"]);
            // The real script opens the payment page in a lightbox over the shop. This one sends
            // the whole top window to the hosted page, adds the chosen configuration id to its
            // URL, and calls onError only if that navigation throws.
            return Results.Text("// Stand-in for the PostFinance Checkout lightbox script (no real payments): it opens the hosted payment page.\n" +
                "(function () {\n  var pageUrl = " + JsonSerializer.Serialize(pageUrl) + ";\n" +
                "  window.LightboxCheckoutHandler = {\n    startPayment: function (paymentMethodConfigurationId, onError) {\n" +
                "      try {\n        window.top.location.href = pageUrl + (paymentMethodConfigurationId ? '&paymentMethodConfigurationId=' + encodeURIComponent(paymentMethodConfigurationId) : '');\n" +
                "      } catch (e) {\n        if (typeof onError === 'function') onError(e);\n      }\n    }\n  };\n})();\n",
                "application/javascript", Encoding.UTF8);
        }));
        // Payment method images are a grey box with the configuration name in it, not the real
        // brand logos; an id that is not configured gives 404.
        app.MapGet("/assets/payment-method/{id:long}.svg", (long id) =>
        {
            var configuration = o.PaymentMethodConfigurations.FirstOrDefault(c => c.Id == id);
            return configuration == null ? Results.NotFound() : Results.Text(
                $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"40\"><rect width=\"120\" height=\"40\" rx=\"6\" fill=\"#eee\"/><text x=\"60\" y=\"25\" font-family=\"sans-serif\" font-size=\"14\" text-anchor=\"middle\">{WebUtility.HtmlEncode(configuration.Name)}</text></svg>",
                "image/svg+xml", Encoding.UTF8);
        });
    }

    //MAC (JWT HS256) and space checks, as the API does them
    static void Authenticate(HttpContext context, StubOptions o)
    {
        var header = context.Request.Headers["x-mac-authorization"].ToString();
        if (!header.StartsWith("MAC ", StringComparison.Ordinal))
            throw new StubError(401, "The x-mac-authorization header is missing.");
        var parts = header[4..].Trim().Split('.');
        if (parts.Length != 3)
            throw new StubError(401, "The MAC token is malformed.");

        try
        {
            using var hmac = new HMACSHA256(Convert.FromBase64String(o.AuthenticationKey.Trim()));
            var expected = hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2])))
                throw new StubError(401, "The MAC signature does not match; check the authentication key.");

            var jwtHeader = JsonNode.Parse(Base64Url.DecodeFromChars(parts[0]));
            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (StubStore.Text(jwtHeader?["alg"]) != "HS256" || StubStore.Text(jwtHeader?["v"]) != "1")
                throw new StubError(401, "Unsupported MAC token header.");
            if (StubStore.Text(payload?["iss"]) != o.ApplicationUserId.ToString(CultureInfo.InvariantCulture))
                throw new StubError(401, "Unknown application user.");
            if (StubStore.Text(payload?["request-method"]) != context.Request.Method)
                throw new StubError(401, "The signed request method does not match the request.");
            var rawTarget = context.Features.Get<IHttpRequestFeature>()?.RawTarget;
            if (StubStore.Text(payload?["request-path"]) != rawTarget)
                throw new StubError(401, $"The signed request path does not match the request target {rawTarget}.");
            var iat = StubStore.Number(payload?["iat"]);
            if (iat == null || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - iat.Value) > 600)
                throw new StubError(401, "The MAC token is expired or not yet valid (iat).");
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or CryptographicException)
        {
            throw new StubError(401, "The MAC token cannot be read.");
        }

        if (context.Request.Path.StartsWithSegments("/api/webhook/signature/key"))
            return;
        var space = context.Request.Headers["X-Space-Id"].ToString();
        if (string.IsNullOrWhiteSpace(space) || !long.TryParse(space, NumberStyles.None, CultureInfo.InvariantCulture, out var spaceId))
            throw new StubError(400, "The X-Space-Id header is missing or not a number.", "X-Space-Id");
        if (o.OtherSpaceIds.Contains(spaceId))
            throw new StubError(403, $"The application user {o.ApplicationUserId} is not assigned to space {spaceId}.");
        // Only the one configured space is served, and the ids in OtherSpaceIds only turn the
        // answer into 403; the real service holds many spaces for each account.
        if (spaceId != o.SpaceId)
            throw new StubError(404, $"Space {spaceId} does not exist.");
    }

    static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8);

    static IResult Error(StubError e)
    {
        var code = e.Status switch { 400 => "BadRequest", 401 => "Unauthorized", 403 => "Forbidden", 404 => "NotFound", 409 => "Conflict", 422 => "ValidationFailed", _ => "ServerError" };
        var body = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["date"] = StubStore.Date(DateTime.UtcNow),
            ["code"] = code,
            ["message"] = e.Message,
            ["errors"] = e.Field == null ? new JsonObject() : new JsonObject { [e.Field] = e.Message }
        };
        return Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, e.Status);
    }

    //shopper page errors are plain text
    static IResult Page(Func<IResult> page)
    {
        try
        {
            return page();
        }
        catch (StubError e)
        {
            return Results.Text(e.Message, "text/plain", Encoding.UTF8, e.Status);
        }
    }

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try
        {
            return await JsonNode.ParseAsync(r.Body) as JsonObject ?? throw new StubError(400, "The request body must be a JSON object.");
        }
        catch (JsonException e)
        {
            throw new StubError(400, "The request body is not valid JSON: " + e.Message);
        }
    }

    static long? LongQuery(HttpRequest r, string name) =>
        long.TryParse(r.Query[name], NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    static long Id(HttpRequest r) => LongQuery(r, "id") is > 0 and var id ? id : throw new StubError(400, "The parameter id is missing or invalid.", "id");

    static long StartId(HttpRequest r) => LongQuery(r, "startId") ?? 0;

    static int Limit(HttpRequest r)
    {
        if (string.IsNullOrEmpty(r.Query["limit"]))
            return 100;
        return int.TryParse(r.Query["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out var limit) && limit is > 0 and <= 100
            ? limit
            : throw new StubError(400, "The parameter limit must be between 1 and 100.", "limit");
    }

    static HashSet<string> Expand(HttpRequest r) =>
        new(r.Query["expand"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

    static string PageHtml(PaymentPageView view)
    {
        var e = (Func<string, string>)WebUtility.HtmlEncode;
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Payment (stand-in)</title></head><body>");
        html.Append("<h1>Payment page (stand-in, no real payment)</h1>");
        html.Append($"<p>Transaction {view.TransactionId} &middot; {e(view.MerchantReference ?? "")} &middot; <strong>{view.Amount} {e(view.Currency)}</strong></p>");
        html.Append("<form method=\"post\">");
        foreach (var configuration in view.Configurations)
            html.Append($"<p><button type=\"submit\" name=\"paymentMethodConfigurationId\" value=\"{configuration.Id}\">Pay with {e(configuration.Name)}</button></p>");
        html.Append("<p><button type=\"submit\" name=\"action\" value=\"decline\">Decline</button> ");
        html.Append("<button type=\"submit\" name=\"action\" value=\"cancel\">Cancel</button></p>");
        html.Append("</form></body></html>");
        return html.ToString();
    }
}
