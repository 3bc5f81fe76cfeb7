/*
 * Adds admin actions to the PostFinance Checkout settings page: testing a connection with the
 * credentials typed into the form, checking that the store URL can receive webhook callbacks,
 * downloading or clearing the diagnostic log, and renewing test data. The form posts share the
 * Configure action name and are told apart by the submit button that was pressed. Typed
 * credentials are merged over the stored settings before use, so blank fields keep their stored
 * values. Most handlers report through admin notifications and then either re-render the page via
 * Configure or redirect to it. Debug messages are written only while the debug flag is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

/// <summary>
/// Admin controller for the plugin's settings page.
/// </summary>
public partial class PostFinanceCheckoutSettingsController : BaseAdminController
{
    private readonly IPostFinancePaymentManager _paymentManager;
    private readonly IPostFinanceApiClient _apiClient;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _cacheManager;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreService _storeService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    /// <summary>
    /// Not readonly. It starts from the injected settings and can be reloaded for the active store
    /// scope by SetPostFinanceCheckoutSettings, so debugLog follows whichever value was set last.
    /// </summary>
    private bool debug;
    private readonly TestDataPlugin demo;
    private readonly ZENDATRALogger zendatraLogger;

    public PostFinanceCheckoutSettingsController(
        IPostFinancePaymentManager paymentManager,
        IPostFinanceApiClient apiClient,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        PostFinanceCheckoutSettings postFinanceCheckoutSettings,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger)
    {
        _paymentManager = paymentManager;
        _apiClient = apiClient;
        _settingService = settingService;
        _cacheManager = staticCacheManager;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        demo = testDataPlugin;
        debug = postFinanceCheckoutSettings.showDebugInfo;
        this.zendatraLogger = zendatraLogger;
    }

    #region methods

    /// <summary>
    /// Writes nothing unless the debug flag is set. Each message gets a fixed "[DEBUG]
    /// PostFinanceCheckout: " prefix so it can be picked out of the shared log.
    /// </summary>
    private async Task debugLog(string message)
    {
        if (debug)
        {
            await zendatraLogger.LogMessageAsync("[DEBUG] PostFinanceCheckout: " + message);
        }
    }

    /// <summary>
    /// The given name comes between the folder and the log's base name. For example, "orders" gives
    /// Folder + "/orders-" + Name.
    /// </summary>
    private string BuildLogFilePath(string name)
    {
        return PluginLog.Folder + "/" + name + "-" + PluginLog.Name;
    }

    /// <summary>
    /// Load plugin settings
    /// </summary>
    private async Task SetPostFinanceCheckoutSettings()
    {
        //try to get active store scope configuration
        int storeScope = await GetActiveStoreScopeConfiguration(await _storeContext.GetActiveStoreScopeConfigurationAsync());
        //load plugin settings
        debug = (await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(storeScope)).showDebugInfo;
    }

    /// <summary>
    /// These three wrappers pass encode through unchanged, and it defaults to true, so message text
    /// is HTML-encoded unless a caller turns that off.
    /// </summary>
    private void ErrorNotification(string message, bool encode = true)
    {
        _notificationService.ErrorNotification(message, encode);
    }

    private void WarningNotification(string message, bool encode = true)
    {
        _notificationService.WarningNotification(message, encode);
    }

    private void SuccessNotification(string message, bool encode = true)
    {
        _notificationService.SuccessNotification(message, encode);
    }
    private IActionResult redirectToPaymentPostFinanceCheckoutConfigure()
    {
        // Passing the admin area keeps the redirect inside the admin area rather than on a public
        // route of the same name.
        return RedirectToAction(
            nameof(PostFinanceCheckoutSettingsController.Configure),
            new { area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Whether the application URL is publicly reachable, ie usable as a webhook notification URL.
    /// </summary>
    private static bool IsPubliclyReachableApplicationUrl(string url)
    {
        // A blank string, or one that is not an absolute URI, can never be a callback target, so
        // it is rejected before any part of the host is checked.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            return false;
        }

        //require HTTPS
        return uri.Scheme == Uri.UriSchemeHttps && !uri.IsLoopback
            && !uri.Host.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.StartsWith("127.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the given store scope, falling back to the default store when none is active (ie <c>0</c>).
    /// </summary>
    private async Task<int> GetActiveStoreScopeConfiguration(int storeScope)
    {
        // Scope 0 means no single store is selected, so the first store returned is used instead.
        // If there are no stores, the result stays 0. Any non-zero scope is returned as it is.
        return storeScope == 0 ? (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Id ?? 0 : storeScope;
    }

    /// <summary>
    /// Turns a space API failure into a message the store administrator can act on.
    /// </summary>
    private static string DescribeApiFailure(PostFinanceException exception, long spaceId)
    {
        // The order of checks matters. An authentication failure is reported first, then a
        // permission failure on the space, and only after that a missing resource or a message
        // that mentions the SPACE field. Any other failure keeps the exception's own message.
        if (exception.IsUnauthorized)
        {
            return exception.Message + " Check that the Application User ID and Authentication Key match the "
                + "selected environment and the application user is still active.";
        }

        if (exception.IsForbidden)
        {
            return exception.Message + " The Application User ID is valid for this environment, but it is not "
                + "allowed to use Space " + spaceId + ". Assign the application user to the Space or enter the "
                + "correct Space ID, then confirm the space is active.";
        }

        if (exception.IsNotFound || exception.MentionsField("SPACE"))
        {
            return exception.Message + " No space configuration was resolved for Space " + spaceId + ". The "
                + "application user is not permitted to access this Space in the selected environment, or no "
                + "PostFinance entity exists for it. Verify the Space ID and ensure the application user is "
                + "assigned to this space.";
        }

        return exception.Message;
    }

    /// <summary>
    /// Normalises an identifier list so the comparison is unaffected by spacing or a trailing comma.
    /// </summary>
    private static string NormaliseIdList(IEnumerable<string> values)
    {
        // Entries are split on commas, semicolons and spaces. Each piece is parsed with
        // NumberStyles.None, so signs and other symbols make parsing fail and the piece becomes 0,
        // which is then dropped. Duplicates keep the position of their first appearance. For
        // example, the entries " 12, 5;12" and "x 0" become "12,5". A null list or null entries
        // give an empty string.
        return string.Join(",", (values ?? Enumerable.Empty<string>())
            .SelectMany(v => (v ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(v => { long.TryParse(v.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long id); return id; })
            .Where(id => id > 0)
            .Distinct()
            .Select(id => id.ToString(CultureInfo.InvariantCulture))
            .ToList());
    }

    private static HashSet<long> ParseNormalisedIdList(string value)
    {
        // After normalising, every remaining piece is a positive long in invariant form, so
        // long.Parse here cannot fail. An empty or null input gives an empty set.
        return new HashSet<long>(NormaliseIdList(new[] { value })
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => long.Parse(v, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Resolves the settings to test or save. A blank Application User ID or Authentication Key typed into the form
    /// falls back to the stored value.
    /// </summary>
    private static PostFinanceCheckoutSettings MergeWithStored(
        ConfigurationModel model,
        PostFinanceCheckoutSettings stored)
    {
        // The key is trimmed before it is stored, so surrounding whitespace typed into the form is
        // never saved.
        string typedKey = (model.AuthenticationKey ?? string.Empty).Trim();

        // A new object is built, so the stored settings instance is left unchanged. An id of zero
        // or less falls back to the stored id. The debug flag always comes from the stored
        // settings because the form model does not supply one.
        return new PostFinanceCheckoutSettings
        {
            SpaceId = model.SpaceId > 0 ? model.SpaceId : stored.SpaceId,
            ApplicationUserId = model.ApplicationUserId > 0 ? model.ApplicationUserId : stored.ApplicationUserId,
            AuthenticationKey = string.IsNullOrWhiteSpace(typedKey) ? stored.AuthenticationKey : typedKey,
            showDebugInfo = stored.showDebugInfo
        };
    }

    #endregion

    #region methods

    /// <summary>
    /// Verifies the connection to the space with the typed credentials, without saving them.
    /// </summary>
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        // The raw scope is used here without the default-store fallback, so scope 0 loads the
        // settings shared by all stores.
        int storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        PostFinanceCheckoutSettings stored = await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(storeId);
        PostFinanceCheckoutSettings settings = MergeWithStored(model, stored);

        // This resource is used as a format string with one placeholder, and each failure branch
        // fills it with its own reason.
        string failed = await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.ConnectionTestFailed");

        // Missing credentials and a malformed key are both caught before any network call, so an
        // obviously incomplete form never reaches the API.
        if (!_paymentManager.HasCredentials(settings))
        {
            ErrorNotification(
                await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.ApplicationUserIdRequired"),
                true);
        }
        else if (!PostFinanceJwtHelper.IsValidAuthenticationKey(settings.AuthenticationKey))
        {
            ErrorNotification(
                string.Format(failed, await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.AuthenticationKey.Invalid")),
                true);
        }
        else
        {
            try
            {
                IList<PostFinancePaymentMethodConfiguration> methods = await _apiClient.GetPaymentMethodConfigurationsAsync(settings);

                // Only the first five non-blank display names are listed, to keep the notification
                // short. The count still covers every configuration returned, and "none" is shown
                // when no names are available.
                string names = string.Join(", ", methods
                    .Where(m => m != null)
                    .Select(m => m.DisplayName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Take(5));

                SuccessNotification(
                    string.Format(await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.ConnectionTestSucceeded"), methods.Count, string.IsNullOrWhiteSpace(names) ? "none" : names),
                    true);

                // The key is masked before it is logged, so the debug log never holds the full
                // authentication key.
                await debugLog($"Connection test succeeded for space {settings.SpaceId} as user {settings.ApplicationUserId} with key {PostFinanceJwtHelper.MaskKey(settings.AuthenticationKey)}, {methods.Count} payment method configuration(s).");
            }
            catch (PostFinanceException ex)
            {
                // API errors are logged with the space and user ids, while the administrator is
                // shown the more helpful text from DescribeApiFailure. Any other exception falls
                // through to the generic handler below.
                await _logger.WarningAsync(
                    $"PostFinanceCheckout connection test for space {settings.SpaceId} as user {settings.ApplicationUserId} failed: {ex.Message}",
                    ex);

                ErrorNotification(
                    string.Format(failed, DescribeApiFailure(ex, settings.SpaceId)),
                    true);
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync($"PostFinanceCheckout connection test failed: {ex.Message}", ex);
                ErrorNotification(string.Format(failed, ex.Message), true);
            }
        }

        // Every branch ends by re-rendering the settings page, so the notifications set above
        // appear on it.
        return await Configure();
    }

    /// <summary>
    /// Checks that the store URL can receive webhook notifications.
    /// </summary>
    [HttpPost]
    [ActionName(nameof(Configure))]
    [FormValueRequired("registerwebhook")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> RegisterWebhook(ConfigurationModel model)
    {
        // The trailing slash is trimmed so the base URL has one fixed form before it is checked.
        string applicationUrl = _webHelper.GetStoreLocation().TrimEnd('/');

        //a webhook callback can only be delivered to a public URL
        if (!IsPubliclyReachableApplicationUrl(applicationUrl))
        {
            // Here the encode argument keeps its default of true.
            ErrorNotification(await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.ApplicationUrl.WebhookRequired"));
            return await Configure();
        }

        // Unlike TestConnection, this goes through the default-store fallback, so scope 0 loads
        // the first store's settings.
        PostFinanceCheckoutSettings postFinanceCheckoutSettings = await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(await GetActiveStoreScopeConfiguration(await _storeContext.GetActiveStoreScopeConfigurationAsync()));

        await debugLog($"Registering webhook for space {postFinanceCheckoutSettings.SpaceId} at {applicationUrl}");

        return await Configure();
    }

    #endregion

    #region log

    /// <summary>
    /// Deletes the plugin's diagnostic log.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public IActionResult ClearLogFile()
    {
        // Both log actions use the same permission check as the settings page and send the
        // administrator back to it.
        zendatraLogger.ClearLogFile();
        return redirectToPaymentPostFinanceCheckoutConfigure();
    }

    /// <summary>
    /// Downloads the plugin's diagnostic log.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> GetLogFile()
    {
        byte[] bytes = await zendatraLogger.ReadAllBytesAsync();

        // A null read means there is no log to send, so the administrator is redirected back
        // instead of getting an empty download. Otherwise the file is downloaded under the log
        // file's own name.
        return bytes != null ? File(bytes, "application/text", Path.GetFileName(zendatraLogger.GetLogFilePath())) : redirectToPaymentPostFinanceCheckoutConfigure();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // When renewal fails, the helper's debug output is logged first, but only in debug mode.
        // Each error it reports then becomes its own error notification. A failure that reports no
        // errors shows no notification at all.
        if (!await demo.RenewTrialPeriodAsync())
        {
            await debugLog(demo.GetDebug());
            if (demo.HasErrors())
            {
                var errors = demo.GetErrors();
                foreach (var err in errors)
                {
                    ErrorNotification(err);
                }
            }
        }
        else
        {
            SuccessNotification("test data added");
        }

        return redirectToPaymentPostFinanceCheckoutConfigure();
    }

    #endregion
}
