/*
 * Builds the admin configuration page for the active store scope. It refreshes the locale
 * resources, loads the scoped settings into a ConfigurationModel with an int id and a select list
 * for each enum, adds one RedirectionTip locale per language, the webhook and license status, and,
 * for a concrete store, a flag for each setting stored for that store. It then raises
 * notifications for demo errors, a webhook URL that is not publicly reachable, missing credentials
 * or an unregistered webhook, and an invalid authentication key, and renders the resolved
 * Configure view. The POST Configure handler returns through this method both on invalid input and
 * after saving.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutSettingsController : BaseAdminController
    {
        /// <summary>
        /// Every request reloads the settings from storage, so callers get the stored state and not
        /// a posted model.
        /// </summary>
        [AuthorizeAdmin]
        [Area(AreaNames.ADMIN)]
        [AutoValidateAntiforgeryToken]
        public async Task<IActionResult> Configure()
        {
            // Runs on every page load and before any GetResourceAsync call below, so the resource
            // lookups use the updated locale entries.
            await InstallLocaleResources.UpdateAsync();

            // The raw scope drives the setting load and the override flags; the storeId derived
            // from it through the controller helper is what the webhook URL is built for.
            var activeStoreScopeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(activeStoreScopeConfiguration);
            var storeId = await GetActiveStoreScopeConfigurationAsync(activeStoreScopeConfiguration);

            // Enum settings travel as int ids alongside select lists built from their current
            // values, and the POST handler casts the ids back into the enums.
            var model = new ConfigurationModel
            {
                SpaceId = settings.SpaceId,
                ApplicationUserId = settings.ApplicationUserId,
                AuthenticationKey = settings.AuthenticationKey,
                EnvironmentModeId = (int)settings.EnvironmentMode,
                HasCredentials = _paymentManager.HasCredentials(settings),

                WebhookUrl = await _paymentManager.GetWebhookUrlAsync(settings, storeId),

                AllowedPaymentMethodConfigurationIds = settings.AllowedPaymentMethodConfigurationIds,
                CreateOrderModeId = (int)settings.CreateOrderMode,
                RefundWhenOrderFails = settings.RefundWhenOrderFails,
                IntegrationModeId = (int)settings.IntegrationMode,
                TransactModeId = (int)settings.TransactMode,

                SendOrderLines = settings.SendOrderLines,
                SendAddresses = settings.SendAddresses,
                DisableProviderEmails = settings.DisableProviderEmails,
                RequireSignedWebhooks = settings.RequireSignedWebhooks,
                SkipPaymentInfo = settings.SkipPaymentInfo,
                SupportMultiCurrency = settings.SupportMultiCurrency,

                Description = settings.Description,
                RedirectionTip = settings.RedirectionTip,

                AdditionalFee = settings.AdditionalFee,
                AdditionalFeePercentage = settings.AdditionalFeePercentage,

                showDebugInfo = settings.showDebugInfo,

                SerialNumber = settings.SerialNumber,


                EnvironmentModeValues = await settings.EnvironmentMode.ToSelectListAsync(),
                CreateOrderModeValues = await settings.CreateOrderMode.ToSelectListAsync(),
                IntegrationModeValues = await settings.IntegrationMode.ToSelectListAsync(),
                TransactModeValues = await settings.TransactMode.ToSelectListAsync(),
            };

            // Hidden languages are included, so every language gets a locale entry filled by
            // PrepareLocalesAsync.
            foreach (var language in await _languageService.GetAllLanguagesAsync(showHidden: true))
            {
                var locale = new ConfigurationModel.ConfigurationLocalizedModel { LanguageId = language.Id };
                await PrepareLocalesAsync(settings, locale, language.Id);
                model.Locales.Add(locale);
            }

            model.ActiveStoreScopeConfiguration = activeStoreScopeConfiguration;

            // A transaction listener id above zero counts as registered, and the Created text is
            // then formatted with the webhook URL id and the transaction and refund listener ids,
            // in that order.
            model.WebhookStatus = (settings.WebhookListenerTransactionId > 0 ?
                string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PFC.Webhook.Created"), settings.WebhookUrlId, settings.WebhookListenerTransactionId, settings.WebhookListenerRefundId)
                : await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PFC.Webhook.NotCreated"));

            // The three demo values are copied into the model unchanged.
            model.LicenseStatus = await demo.GetLicenseStatusAsync();
            model.StoreUrl = await demo.GetStoreUrlAsync();
            model.TrialPeriodEnd = demo.GetTrialPeriodEnd();

            // Override flags are read only for a concrete store; at scope 0 they keep the model
            // defaults.
            if (activeStoreScopeConfiguration > 0)
            {
                model.SpaceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SpaceId, activeStoreScopeConfiguration);
                model.ApplicationUserId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApplicationUserId, activeStoreScopeConfiguration);
                model.AuthenticationKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AuthenticationKey, activeStoreScopeConfiguration);

                model.EnvironmentModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnvironmentMode, activeStoreScopeConfiguration);

                model.AllowedPaymentMethodConfigurationIds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowedPaymentMethodConfigurationIds, activeStoreScopeConfiguration);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateOrderMode, activeStoreScopeConfiguration);
                model.RefundWhenOrderFails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RefundWhenOrderFails, activeStoreScopeConfiguration);
                model.IntegrationModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.IntegrationMode, activeStoreScopeConfiguration);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TransactMode, activeStoreScopeConfiguration);

                model.SendOrderLines_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendOrderLines, activeStoreScopeConfiguration);
                model.SendAddresses_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendAddresses, activeStoreScopeConfiguration);
                model.DisableProviderEmails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DisableProviderEmails, activeStoreScopeConfiguration);
                model.RequireSignedWebhooks_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequireSignedWebhooks, activeStoreScopeConfiguration);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipPaymentInfo, activeStoreScopeConfiguration);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SupportMultiCurrency, activeStoreScopeConfiguration);

                model.Description_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Description, activeStoreScopeConfiguration);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectionTip, activeStoreScopeConfiguration);

                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdditionalFee, activeStoreScopeConfiguration);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdditionalFeePercentage, activeStoreScopeConfiguration);
            }

            // Each error reported by demo becomes an error notification that is kept for the next
            // request.
            if (demo.HasErrors())
            {
                foreach (var it in demo.GetErrors())
                    ErrorNotification(it, true);
            }

            // Runs after the rest of the model is filled and receives both the model and the
            // loaded settings.
            await PrepareMethodConfigurationsAsync(model, settings);

            // The warning is both stored on the model and raised as a notification.
            if (!IsPubliclyReachableApplicationUrl(model.WebhookUrl))
            {
                model.WebhookUrlWarning = await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PFC.WebhookUrl.Warning");
                WarningNotification(model.WebhookUrlWarning);
            }

            // The webhook warning is raised only when credentials exist and no transaction
            // listener id is stored, so at most one of these two warnings appears.
            if (!model.HasCredentials)
            {
                WarningNotification(await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PFC.CredentialsNotConfigured"));
            }
            else if (settings.WebhookListenerTransactionId <= 0)
            {
                string webhookTranslationKey;

                // CreateOrderMode.AfterPayment gets its own message key, and every other mode uses
                // the generic not-created text.
                switch (settings.CreateOrderMode)
                {
                    case CreateOrderMode.AfterPayment:
                        webhookTranslationKey = "Admin.Plugins.MelveVo.PFC.Webhook.NotCreated.CreateOrderMode.AfterPayment";
                        break;
                    default:
                        webhookTranslationKey = "Admin.Plugins.MelveVo.PFC.Webhook.NotCreated";
                        break;
                }

                WarningNotification(await _localizationService.GetResourceAsync(webhookTranslationKey));
            }

            // An empty key raises no warning; only a non-blank key that fails
            // IsValidAuthenticationKey does.
            if (!string.IsNullOrWhiteSpace(settings.AuthenticationKey) && !PostFinanceJwtHelper.IsValidAuthenticationKey(settings.AuthenticationKey))
            {
                WarningNotification(await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.PFC.InvalidJwt"));
            }

            // The view path comes from ResolveViewPathHelper rather than from a fixed string.
            return View(await ResolveViewPathHelper.GetViewPathAsync("Configure"), model);
        }
    }
}
