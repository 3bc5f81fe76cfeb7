using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Nop.Core.Domain.Customers;

namespace PostFinanceCheckout.Tests;

/// <summary>One answer: status, address, body and where it redirects (absolute).</summary>
public sealed record Page(HttpStatusCode Status, Uri Url, string Html, Uri Location)
{
    public JsonNode Json => JsonNode.Parse(Html);
}

/// <summary>
/// A browser with cookies that does not follow redirects by itself. It accepts the API stand-in's self-made
/// certificate: every address it is sent to is on loopback.
/// </summary>
public class Browser : IDisposable
{
    readonly CookieContainer _cookies = new();
    readonly HttpClient _http;

    public Browser(Uri host, Guid? customerGuid)
    {
        _http = new HttpClient(new HttpClientHandler
        {
            CookieContainer = _cookies,
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (request, _, _, _) => request.RequestUri!.IsLoopback
        }) { BaseAddress = host, Timeout = TimeSpan.FromSeconds(90) };
        if (customerGuid != null)
            _cookies.Add(host, new Cookie(".Nop.Customer", customerGuid.ToString()));
    }

    public async Task<Page> SendAsync(HttpRequestMessage request)
    {
        using var response = await _http.SendAsync(request);
        var url = response.RequestMessage!.RequestUri!;
        var location = response.Headers.Location is { } l ? new Uri(url, l) : null;
        return new Page(response.StatusCode, url, await response.Content.ReadAsStringAsync(), location);
    }

    public Task<Page> GetAsync(string url) => SendAsync(new HttpRequestMessage(HttpMethod.Get, url));

    public Task<Page> PostAsync(string url, IEnumerable<KeyValuePair<string, string>> fields, bool ajax = false)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) };
        if (ajax)
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
        return SendAsync(request);
    }

    /// <summary>Posts the form as its button <paramref name="button"/> would.</summary>
    public Task<Page> SubmitAsync(Page page, HtmlForm form, string button = null) =>
        PostAsync(new Uri(page.Url, form.Action).ToString(), button == null ? form.Fields : form.Fields.Append(new(button, button)));

    /// <summary>Follows redirects, as a browser would, until a page answers.</summary>
    public async Task<Page> FollowAsync(Page page)
    {
        for (var hops = 0; page.Location != null && hops < 10; hops++)
            page = await GetAsync(page.Location.ToString());
        return page;
    }

    /// <summary>On the stand-in's hosted payment page: pay with the configuration, or "decline" / "cancel".</summary>
    public async Task<Page> PayAsync(Uri paymentPage, string action = "pay", long configurationId = 3001)
    {
        var page = await GetAsync(paymentPage.ToString());
        Assert.Equal(HttpStatusCode.OK, page.Status);
        return await PostAsync(paymentPage.ToString(), action == "pay"
            ? [new("paymentMethodConfigurationId", configurationId.ToString())]
            : [new("action", action)]);
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>A shopper's browser, known to the host by the customer cookie.</summary>
public sealed class Shopper(Uri host, Customer customer) : Browser(host, customer.CustomerGuid)
{
    public Customer Customer { get; } = customer;
}

/// <summary>The fields a form would post: inputs (checked boxes only), selected options and text areas.</summary>
public sealed class HtmlForm
{
    static readonly Regex Attribute = new("([\\w:.\\[\\]-]+)\\s*=\\s*\"([^\"]*)\"");

    public string Action { get; private init; }
    public List<KeyValuePair<string, string>> Fields { get; } = new();

    /// <summary>The first form whose markup contains <paramref name="marker"/>.</summary>
    public static HtmlForm Find(string html, string marker)
    {
        var form = Regex.Matches(html, "<form\\b([^>]*)>(.*?)</form>", RegexOptions.Singleline).FirstOrDefault(m => m.Value.Contains(marker));
        Assert.True(form != null, $"no form with {marker}");
        var result = new HtmlForm { Action = Attributes(form.Groups[1].Value).GetValueOrDefault("action", "") };
        var body = form.Groups[2].Value;
        foreach (Match input in Regex.Matches(body, "<input\\b([^>]*)>"))
        {
            var a = Attributes(input.Groups[1].Value);
            var type = a.GetValueOrDefault("type", "text");
            if (!a.ContainsKey("name") || type is "submit" or "button" || type is "checkbox" or "radio" && !a.ContainsKey("checked"))
                continue;
            result.Fields.Add(new(a["name"], a.GetValueOrDefault("value", type == "checkbox" ? "on" : "")));
        }
        foreach (Match select in Regex.Matches(body, "<select\\b([^>]*)>(.*?)</select>", RegexOptions.Singleline))
        {
            var option = Regex.Matches(select.Groups[2].Value, "<option\\b([^>]*)>").Select(o => Attributes(o.Groups[1].Value)).FirstOrDefault(o => o.ContainsKey("selected"));
            if (option != null)
                result.Fields.Add(new(Attributes(select.Groups[1].Value)["name"], option.GetValueOrDefault("value", "")));
        }
        foreach (Match area in Regex.Matches(body, "<textarea\\b([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
            result.Fields.Add(new(Attributes(area.Groups[1].Value)["name"], WebUtility.HtmlDecode(Regex.Replace(area.Groups[2].Value, "^\\r?\\n", ""))));
        return result;
    }

    /// <summary>Sets the field (all fields of that name give way to one).</summary>
    public HtmlForm Set(string name, string value)
    {
        Fields.RemoveAll(f => f.Key == name);
        Fields.Add(new(name, value));
        return this;
    }

    /// <summary>Ticks one more check box of a list.</summary>
    public HtmlForm Add(string name, string value)
    {
        Fields.Add(new(name, value));
        return this;
    }

    public string Value(string name) => Fields.LastOrDefault(f => f.Key == name).Value;

    /// <summary>The value of a hidden field anywhere in the page (e.g. the antiforgery token outside a form).</summary>
    public static string Hidden(string html, string name) =>
        WebUtility.HtmlDecode(Regex.Match(html, $"<input name=\"{Regex.Escape(name)}\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value);

    static Dictionary<string, string> Attributes(string tag)
    {
        var result = Attribute.Matches(tag).ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value), StringComparer.OrdinalIgnoreCase);
        foreach (var flag in new[] { "checked", "selected" })
            if (Regex.IsMatch(tag, $"(^|\\s){flag}(\\s|$|/)"))
                result.TryAdd(flag, flag);
        return result;
    }
}
