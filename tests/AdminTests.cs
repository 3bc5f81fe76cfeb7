/*
 * Drives the plugin's admin pages through the shared shop fixture's admin browser. Results are
 * read back two ways: from the rendered HTML (form fields, notification divs, spans by id) and
 * from the stored settings, resources and API state that the fixture exposes. Notifications and
 * Span pull text out of the page by regex and HTML-decode it, so assertions compare plain strings.
 * Tests that write settings hold the result of ChangeSettingsAsync in an await using, so it is
 * disposed when that test ends.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.PostFinanceCheckout;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace PostFinanceCheckout.Tests;

/// <summary>The admin's jobs on the plugin's configuration page and the host's admin pages.</summary>
[Collection(ShopCollection.Name)]
public class AdminTests(ShopFixture shop)
{
    /// <summary>
    /// Path of the plugin's configuration page. Several tests also compare final URLs and redirect
    /// targets against it.
    /// </summary>
    const string Configure = "/Admin/PostFinanceCheckoutSettings/Configure";

    /// <summary>The host's notifications of one kind (success, warning, error) shown on the page.</summary>
    static List<string> Notifications(Page page, string kind) =>
        Regex.Matches(page.Html, $"<div class=\"notification notification-{kind}\">(.*?)</div>", RegexOptions.Singleline)
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value).Trim()).ToList();

    /// <summary>
    /// Returns the text of the first span with that id. When no such span exists, the failed
    /// match's group value is an empty string rather than an exception.
    /// </summary>
    static string Span(Page page, string id) =>
        WebUtility.HtmlDecode(Regex.Match(page.Html, $"<span id=\"{id}\">(.*?)</span>", RegexOptions.Singleline).Groups[1].Value);

    [Fact]
    public async Task Configure_page_shows_settings_space_methods_webhooks_and_licence()
    {
        using var admin = shop.Admin();
        var page = await admin.GetAsync(Configure);
        var settings = await shop.SettingsAsync();

        Assert.Equal(HttpStatusCode.OK, page.Status);
        // Find picks the first form whose markup contains the save button's name. Value returns
        // the last posted field of that name.
        var form = HtmlForm.Find(page.Html, "name=\"save\"");
        Assert.Equal("1001", form.Value("SpaceId"));
        Assert.Equal("2001", form.Value("ApplicationUserId"));
        Assert.Equal(ShopFixture.AuthenticationKey, form.Value("AuthenticationKey"));
        // The create-order mode is rendered as the enum's integer value, not its name.
        Assert.Equal(((int)CreateOrderMode.AfterPayment).ToString(), form.Value("CreateOrderModeId"));
        Assert.Equal("1", form.Value("Locales[0].LanguageId"));
        // Each method configuration must appear as a checkbox with its label text further on. The
        // (.|\n) part lets the label sit on a later line.
        foreach (var (id, name) in new[] { (3001, "Visa"), (3002, "Mastercard"), (3003, "TWINT") })
            Assert.Matches($"<input type=\"checkbox\" name=\"SelectedMethodIds\" value=\"{id}\"[^>]*>(.|\\n)*?{name}</label>", page.Html);
        Assert.Equal($"{shop.Address}Plugins/PostFinanceCheckout/WebHook?storeId=1", Span(page, "webhook-url"));
        // The expected status is the localized resource formatted with the three stored webhook
        // ids, so it follows whatever ids the settings hold.
        Assert.Equal(string.Format(await shop.ResourceAsync("Admin.Plugins.MelveVo.PFC.Webhook.Created"),
            settings.WebhookUrlId, settings.WebhookListenerTransactionId, settings.WebhookListenerRefundId), Span(page, "webhook-status"));
        Assert.Equal(nameof(LicenseStatus.Unregistered), Span(page, "license-status"));
        Assert.Equal(shop.Address.ToString(), Span(page, "store-url"));
    }

    [Fact]
    public async Task Save_stores_the_settings_and_refuses_a_key_that_is_not_base64()
    {
        // The empty change is taken only for its disposable, which stays alive for the whole test
        // while the saves below write settings.
        await using var restore = await shop.ChangeSettingsAsync(_ => { });
        using var admin = shop.Admin();
        var page = await admin.GetAsync(Configure);
        // Set replaces every field of a name, while Add appends. The two method ids therefore post
        // as two SelectedMethodIds values, 3003 first.
        var form = HtmlForm.Find(page.Html, "name=\"save\"")
            .Set("Description", "Order").Set("TransactModeId", ((int)TransactMode.Authorize).ToString())
            .Set("AdditionalFee", "1.50").Add("SelectedMethodIds", "3003").Add("SelectedMethodIds", "3001")
            .Set("RedirectionTip", "Pay with your card at PostFinance.").Set("Locales[0].RedirectionTip", "Pay in English.");

        // Passing "save" appends save=save to the posted fields, as clicking that button would.
        var saved = await admin.SubmitAsync(page, form, "save");

        //the licence component's refusal to refresh the registration is the only error
        Assert.All(Notifications(saved, "error"), e => Assert.Contains("no licence server", e));
        Assert.NotEmpty(Notifications(saved, "success"));
        var settings = await shop.SettingsAsync();
        Assert.Equal("Order", settings.Description);
        Assert.Equal(TransactMode.Authorize, settings.TransactMode);
        Assert.Equal(1.50m, settings.AdditionalFee);
        // The stored list keeps the posted order, comma-joined: 3003,3001, not sorted.
        Assert.Equal("3003,3001", settings.AllowedPaymentMethodConfigurationIds);
        // Reads language 1 in store 1. The final false skips the two-published-languages
        // condition, so the English tip is read back even though the checkout below shows the
        // standard one.
        Assert.Equal("Pay in English.", await shop.ServiceAsync<ILocalizationService, string>(l => l.GetLocalizedSettingAsync(settings, x => x.RedirectionTip, 1, 1, true, false)));
        //with one published language the shopper sees the standard tip
        using (var shopper = await shop.NewShopperAsync())
            Assert.Contains("Pay with your card at PostFinance.", (await shopper.GetAsync("/checkout")).Html);

        // Resubmits the form found on the saved page, so every other field carries its saved value
        // and only the key changes.
        var mistyped = await admin.SubmitAsync(saved, HtmlForm.Find(saved.Html, "name=\"save\"").Set("AuthenticationKey", "not-a-base64-key!"), "save");

        Assert.Contains(await shop.ResourceAsync("MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.AuthenticationKey.Invalid"), Notifications(mistyped, "error"));
        // A refused key leaves the stored key as it was before the post.
        Assert.Equal(ShopFixture.AuthenticationKey, (await shop.SettingsAsync()).AuthenticationKey);
    }

    [Fact]
    public async Task Test_connection_reports_the_space_payment_methods_or_the_api_error()
    {
        using var admin = shop.Admin();
        var page = await admin.GetAsync(Configure);
        // Fetched once, because the wrong-key case below needs its text as a prefix.
        var failed = await shop.ResourceAsync("MelveVo.PostFinanceCheckout.ConnectionTestFailed");

        var ok = await admin.SubmitAsync(page, HtmlForm.Find(page.Html, "name=\"save\""), "testconnection");
        // The success text is the resource formatted with the count 3 and the names in the space's
        // order.
        Assert.Equal([string.Format(await shop.ResourceAsync("MelveVo.PostFinanceCheckout.ConnectionTestSucceeded"), 3, "Visa, Mastercard, TWINT")],
            Notifications(ok, "success"));

        // A well-formed base64 key passes the form's check, so this failure comes from the API.
        // The notification is the failure resource followed by the API's message about the
        // signature.
        var wrongKey = await admin.SubmitAsync(page, HtmlForm.Find(page.Html, "name=\"save\"").Set("AuthenticationKey", Convert.ToBase64String(new byte[32])), "testconnection");
        var error = Assert.Single(Notifications(wrongKey, "error"));
        // Formatting with an empty argument leaves the resource text without its value, and the
        // notification must begin with that text.
        Assert.StartsWith(string.Format(failed, ""), error);
        Assert.Contains("The MAC signature does not match", error);

        var wrongSpace = await admin.SubmitAsync(page, HtmlForm.Find(page.Html, "name=\"save\"").Set("SpaceId", "1002"), "testconnection");
        // Only the space id changes here, so the API's refusal names space 1002.
        Assert.Contains("not assigned to space 1002", Assert.Single(Notifications(wrongSpace, "error")));

        //testing saves nothing
        Assert.Equal(ShopFixture.SpaceId, (await shop.SettingsAsync()).SpaceId);
    }

    [Fact]
    public async Task Register_webhooks_stores_the_ids_of_the_url_and_listeners_created_at_the_api()
    {
        using var admin = shop.Admin();
        var before = await shop.SettingsAsync();

        // RegisterWebhook answers with a redirect; FollowAsync lands on the page that carries the
        // notification.
        var page = await admin.FollowAsync(await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/RegisterWebhook"));

        var settings = await shop.SettingsAsync();
        // The success text is the Saved resource formatted with the three ids now stored.
        Assert.Equal([string.Format(await shop.ResourceAsync("Admin.Plugins.Saved"), settings.WebhookUrlId, settings.WebhookListenerTransactionId, settings.WebhookListenerRefundId)],
            Notifications(page, "success"));
        //registered once already at start: the second time reuses them
        Assert.Equal((before.WebhookUrlId, before.WebhookListenerTransactionId, before.WebhookListenerRefundId),
            (settings.WebhookUrlId, settings.WebhookListenerTransactionId, settings.WebhookListenerRefundId));
        // Reads up to 100 listeners with their url expanded, so each listener's url is an object
        // carrying both id and address.
        var listeners = shop.ApiState.WebhookListeners(0, 100, new HashSet<string> { "url" })["data"]!.AsArray();
        // Pairs each stored listener id with the entity id that its listener must carry.
        foreach (var (id, entity) in new[] { (settings.WebhookListenerTransactionId, 1472041829003), (settings.WebhookListenerRefundId, 1472041839405) })
        {
            var listener = listeners.Single(l => (long)l["id"] == id);
            Assert.Equal(entity, (long)listener["entity"]);
            Assert.Equal(settings.WebhookUrlId, (long)listener["url"]!["id"]);
            Assert.Equal($"{shop.Address}Plugins/PostFinanceCheckout/WebHook?storeId=1", (string)listener["url"]!["url"]);
            Assert.True((bool)listener["enablePayloadSignatureAndState"]);
        }
    }

    [Fact]
    public async Task Debug_log_file_is_downloaded_and_cleared()
    {
        // Turns debug info on so the checkout visit below writes to the log file.
        await using var debug = await shop.ChangeSettingsAsync(s => s.showDebugInfo = true);
        using var admin = shop.Admin();
        // Clears first, so the downloaded file can only hold entries from this test's checkout
        // visit.
        await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/ClearLogFile");
        // Visiting checkout invokes the payment view component, whose entry is asserted below.
        using (var shopper = await shop.NewShopperAsync())
            await shopper.GetAsync("/checkout");

        var file = await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/GetLogFile");
        Assert.Equal(HttpStatusCode.OK, file.Status);
        Assert.Contains("PostFinanceCheckoutPaymentViewComponent.InvokeAsync", file.Html);

        var cleared = await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/ClearLogFile");
        Assert.Equal(Configure, cleared.Location.AbsolutePath);
        // After clearing, asking for the log redirects to Configure instead of returning a file.
        // The null-conditional turns a non-redirect answer into a failed comparison rather than an
        // exception.
        Assert.Equal(Configure, (await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/GetLogFile")).Location?.AbsolutePath);
    }

    [Fact]
    public async Task Extend_trial_is_refused_and_the_licence_component_errors_are_shown()
    {
        using var admin = shop.Admin();

        var page = await admin.FollowAsync(await admin.GetAsync("/Admin/PostFinanceCheckoutSettings/ExtendTrial"));

        Assert.Equal(Configure, page.Url.AbsolutePath);
        Assert.Contains(Notifications(page, "error"), e => e.Contains("trial period cannot be extended"));
        Assert.Empty(Notifications(page, "success"));
        // An empty string passes both when the span is empty and when it is absent, as Span
        // returns "" for no match.
        Assert.Equal("", Span(page, "trial-period-end"));
    }

    [Fact]
    public async Task Licence_message_is_among_the_system_warnings()
    {
        using var admin = shop.Admin();
        // Takes the message from the plugin's own service, so the test does not depend on its
        // wording.
        var message = await shop.ServiceAsync<TestDataPlugin, string>(licence => licence.GetMessageAboutLicenceAsync());

        var warnings = await admin.GetAsync("/Admin/Common/Warnings");

        // Encoded because the warnings page writes the message HTML-encoded.
        Assert.Contains(WebUtility.HtmlEncode(message), warnings.Html);
    }

    [Fact]
    public async Task Uninstall_removes_settings_resources_and_payment_method_update_and_install_bring_them_back()
    {
        await using var restore = await shop.ChangeSettingsAsync(_ => { });
        using var admin = shop.Admin();
        const string resource = "Plugins.Payments.PostFinanceCheckout.Warning.MissingCredentials";
        // The plugin counts as active when its system name is among the active payment method
        // system names.
        async Task<bool> ActiveAsync() => await shop.ServiceAsync<ISettingService, bool>(async s =>
            (await s.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames.Contains(PluginLog.SystemName));

        var list = await admin.GetAsync("/Admin/Plugin/List");
        Assert.Contains($"href=\"{shop.Address}Admin/PostFinanceCheckoutSettings/Configure\"", list.Html);
        // Submits the first form whose markup contains the uninstall action, then follows the
        // redirect.
        await admin.FollowAsync(await admin.SubmitAsync(list, HtmlForm.Find(list.Html, "Plugin/Uninstall")));

        Assert.False(await ActiveAsync());
        Assert.Equal(0, (await shop.SettingsAsync()).SpaceId);
        // Getting the key itself back as the value shows that the resource string is gone.
        Assert.Equal(resource, await shop.ServiceAsync<ILocalizationService, string>(s => s.GetResourceAsync(resource)));

        //an update brings the resource strings back
        await shop.ServiceAsync<PostFinanceCheckoutProcessor, bool>(async p => { await p.UpdateAsync(PluginLog.ReleaseVersion, PluginLog.ReleaseVersion); return true; });
        // Called only for its effect; the returned text is not used.
        await shop.ResourceAsync(resource);

        list = await admin.GetAsync("/Admin/Plugin/List");
        await admin.FollowAsync(await admin.SubmitAsync(list, HtmlForm.Find(list.Html, "Plugin/Install")));

        Assert.True(await ActiveAsync());
        var settings = await shop.SettingsAsync();
        Assert.Equal(CreateOrderMode.AfterPayment, settings.CreateOrderMode);
        Assert.True(settings.RequireSignedWebhooks);
        // Reinstalling brings back the defaults checked above but not the credentials: the space
        // id stays 0.
        Assert.Equal(0, settings.SpaceId);
        await shop.ResourceAsync(resource);
    }
}
