/*
 * Handles the posted configuration form. An invalid model just re-renders the page. Otherwise the
 * scoped settings are loaded and overwritten with clamped, trimmed and sanitised form values, then
 * saved one setting at a time: showDebugInfo and SerialNumber for all stores, the rest according
 * to each _OverrideForStore flag. It then clears the settings caches, makes sure a RedirectionTip
 * exists at store 0, saves the localized tips, calls demo.RefreshRegisterAsync, raises mode
 * warnings and a success message, and re-renders through the GET Configure.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutSettingsController : BaseAdminController
    {
        #region Methods

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public virtual async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // The GET Configure rebuilds the model from the stored settings, so the posted values
            // are not shown again on this path.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(storeScope);

            // Negative ids are clamped to zero, for example -5 becomes 0.
            settings.SpaceId = Math.Max(model.SpaceId, 0);
            settings.ApplicationUserId = Math.Max(model.ApplicationUserId, 0);

            // Only persist the key if it is valid. Otherwise leave the stored value
            // untouched and show an error so the admin sees it.
            var normalizedKey = (model.AuthenticationKey ?? "").Trim();
            // The key is trimmed first, so " abc " is checked as "abc"; an empty key is accepted
            // and clears the value, while an invalid non-empty key leaves the loaded value in
            // place, and that value is what gets saved below.
            if (string.IsNullOrEmpty(normalizedKey) || PostFinanceJwtHelper.IsValidAuthenticationKey(normalizedKey))
                settings.AuthenticationKey = normalizedKey;
            else
            {
                var invalidKeyMessage =
                    await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.AuthenticationKey.Invalid");
                ErrorNotification(invalidKeyMessage, true);
            }

            // Only CreateOrderMode is range-checked: an undefined id such as 99 falls back to
            // BeforePayment, while the other enum ids are cast directly.
            settings.EnvironmentMode = (EnvironmentMode)model.EnvironmentModeId;
            settings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId) ? (CreateOrderMode)model.CreateOrderModeId : CreateOrderMode.BeforePayment;
            settings.RefundWhenOrderFails = model.RefundWhenOrderFails;
            settings.IntegrationMode = (IntegrationMode)model.IntegrationModeId;
            settings.TransactMode = (TransactMode)model.TransactModeId;
            // The method list is replaced only when the form reports that it was loaded, so a post
            // without the list keeps the stored ids.
            if (model.MethodListLoaded)
                settings.AllowedPaymentMethodConfigurationIds = NormaliseIdList(model.SelectedMethodIds);
            settings.SendOrderLines = model.SendOrderLines;
            settings.SendAddresses = model.SendAddresses;
            settings.DisableProviderEmails = model.DisableProviderEmails;
            settings.RequireSignedWebhooks = model.RequireSignedWebhooks;
            settings.SkipPaymentInfo = model.SkipPaymentInfo;
            settings.SupportMultiCurrency = model.SupportMultiCurrency;
            // Angle brackets become spaces before trimming, for example "<b>Shop</b>" becomes "b
            // Shop /b", and the result is then passed to SanitizeAscii with
            // MerchantReferenceMaxLength; a blank result is replaced by DEFAULT_DESCRIPTION.
            var rawDescription = (model.Description ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
            settings.Description = PostFinanceAmountHelper.SanitizeAscii(rawDescription, PostFinanceCheckoutDefaults.MerchantReferenceMaxLength);
            if (string.IsNullOrWhiteSpace(settings.Description))
                settings.Description = PostFinanceCheckoutDefaults.DEFAULT_DESCRIPTION;
            settings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            settings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as "", and any other value is trimmed.
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two use SaveSettingAsync without a store id, so they are written for store 0
            // whatever the scope.
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, clearCache: false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, clearCache: false);

            /* the following properties have been changed to use store level settings */
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SpaceId, model.SpaceId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApplicationUserId, model.ApplicationUserId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AuthenticationKey, model.AuthenticationKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnvironmentMode, model.EnvironmentModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AllowedPaymentMethodConfigurationIds, model.AllowedPaymentMethodConfigurationIds_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RefundWhenOrderFails, model.RefundWhenOrderFails_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.IntegrationMode, model.IntegrationModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendOrderLines, model.SendOrderLines_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendAddresses, model.SendAddresses_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DisableProviderEmails, model.DisableProviderEmails_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RequireSignedWebhooks, model.RequireSignedWebhooks_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            // Description is saved after the DEFAULT_DESCRIPTION fallback, so the stored value is
            // not blank.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Description, model.Description_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();

            // Makes sure a RedirectionTip exists for store 0 even when the edit was saved only as
            // a store override; this save clears the cache itself.
            if (!await _settingService.SettingExistsAsync(settings, x => x.RedirectionTip, 0))
                await _settingService.SaveSettingAsync(settings, x => x.RedirectionTip, 0, true);

            //and now clear cache
            await _cacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Each language's tip is trimmed, and a null tip is saved as "".
            foreach (var localized in model.Locales)
                await _localizationService.SaveLocalizedSettingAsync(settings, x => x.RedirectionTip, localized.LanguageId, (localized.RedirectionTip ?? "").Trim());

            await demo.RefreshRegisterAsync();

            // The ForceTest and Lightbox warnings are kept for the next request, so they appear on
            // the re-rendered page.
            if (settings.EnvironmentMode == EnvironmentMode.ForceTest)
            {
                var authKeyTestMessage =
                    await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.AuthenticationKey.Test");
                WarningNotification(authKeyTestMessage, true);
            }

            if (settings.IntegrationMode == IntegrationMode.Lightbox)
            {
                var lightboxMessage =
                    await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.IntegrationMode.Lightbox");
                WarningNotification(lightboxMessage, true);
            }

            // Logging runs when either the controller's debug field or the posted flag is set, and
            // the authentication key appears only through MaskKey.
            if (debug || model.showDebugInfo)
                await zendatraLogger.LogMessageAsync(
                    $"PostFinanceCheckout settings saved: StoreScope={storeScope}, SpaceId={settings.SpaceId}, AppUser={settings.ApplicationUserId}, AuthKey={PostFinanceJwtHelper.MaskKey(settings.AuthenticationKey)}, EnvMode={settings.EnvironmentMode}, Create={settings.CreateOrderMode}, " +
                    $"Refund={settings.RefundWhenOrderFails}, Integ={settings.IntegrationMode}, Transact={settings.TransactMode}, MethodCfgIds={settings.AllowedPaymentMethodConfigurationIds}");

            var successMessage =
                    await _localizationService.GetResourceAsync("MelveVo.PostFinanceCheckout.Admin.Plugin.Settings.SuccessMessage");
            SuccessNotification(successMessage, true);

            // Re-renders through the GET handler, which reloads the settings just saved.
            return await Configure();
        }

        #endregion
    }
}
