/*
 * Registers the webhook URL and its transaction and refund listeners with PostFinance for the
 * active store scope, then stores the three returned ids as settings. The outcome is reported as
 * notifications that persist into the next request, and the action then redirects to the
 * configuration page. Without credentials it stops at once with an error, while API and other
 * exceptions are caught, logged and shown instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
	public partial class PostFinanceCheckoutSettingsController : BaseAdminController
	{
        public async Task<IActionResult> RegisterWebhook()
        {
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<PostFinanceCheckoutSettings>(storeScope);
            var storeId = await GetActiveStoreScopeConfigurationAsync(storeScope);

            // The credential check runs before any API call, so no registration is attempted with
            // incomplete settings.
            if (!_paymentManager.HasCredentials(settings))
            {
                ErrorNotification(
                    await _localizationService.GetResourceAsync("Plugins.FNS.PFCHKO.Notifications.EnterCredentialsFirst"),
                    true
                );

                return redirectToPaymentPostFinanceCheckoutConfigure();
            }

            try
			{
                var webhookIds = await _paymentManager.RegisterWebhookAsync(settings, storeId);

                // The ids are copied onto the loaded settings object before it is saved, and the
                // configuration page treats a stored transaction listener id above zero as
                // registered.
                settings.WebhookUrlId = webhookIds.WebhookUrlId;
				settings.WebhookListenerTransactionId = webhookIds.TransactionListenerId;
				settings.WebhookListenerRefundId = webhookIds.RefundListenerId;

                // The ids are stored as store overrides only when a concrete store is in scope; at
                // scope 0 they are saved as the shared values.
                var overrideSetting = storeScope > 0;

                await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WebhookUrlId, overrideSetting, storeScope, false);
				await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WebhookListenerTransactionId, overrideSetting, storeScope, false);
				await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WebhookListenerRefundId, overrideSetting, storeScope, false);

				// The three saves skip cache clearing, so both caches are cleared once here, after
				// all ids are written.
				await _settingService.ClearCacheAsync();
				await _cacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

                // The URL is rebuilt from the updated settings and is used only for the log entry.
                var webhookUrl = await _paymentManager.GetWebhookUrlAsync(settings, storeId);

                // Placeholder {5} is the webhook URL, the last argument, while {2} to {4} are the
                // URL id and the two listener ids.
                await _logger.InformationAsync(
                    string.Format(
                        "PostFinance Checkout plugin configured for store {0} (store scope: {1}). " +
                        "Webhook registered: {5} (urlId: {2}, entityIds: [{3}, {4}]).",
                        storeId,
                        storeScope,
                        webhookIds.WebhookUrlId,
                        webhookIds.TransactionListenerId,
                        webhookIds.RefundListenerId,
                        webhookUrl)
                );

                // The Admin.Plugins.Saved resource is formatted with the URL id and the two
                // listener ids as arguments.
                SuccessNotification(
                    string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"),
                        webhookIds.WebhookUrlId,
                        webhookIds.TransactionListenerId,
                        webhookIds.RefundListenerId),
                    true
                );

                // A null UnsignedEntities list is treated as empty, and each listed id gets its
                // own warning.
                foreach (var unsignedListenerId in webhookIds.UnsignedEntities ?? new List<long>())
                {
                    WarningNotification(
                        string.Format(
                            await _localizationService.GetResourceAsync("Plugins.FNS.PFCHKO.Notifications.WebhookDeleted"),
                            unsignedListenerId
                        ),
                        true
                    );
                }
            }
            catch (PostFinanceException ex)
			{
				await _logger.ErrorAsync(
                    $"PostFinance Checkout configuration error for space {settings.SpaceId}: {ex.Message}",
					ex);

                // A forbidden response gets a fixed hint about admin permissions, and any other
                // API failure is described by DescribeApiFailure using the space id.
                var displayError = ex.IsForbidden
					? ex.Message + " The API user needs admin permissions for this space."
					: DescribeApiFailure(ex, settings.SpaceId);

				ErrorNotification(
					string.Format(await _localizationService.GetResourceAsync("Plugins.FNS.PFCHKO.Notifications.ConfigurationError"),
						displayError),
					true
				);
			}
            catch (Exception ex)
            {
                // For non-API exceptions the raw exception message is shown to the admin.
                await _logger.ErrorAsync("PostFinance Checkout configuration error: " + ex.Message, ex);

                ErrorNotification(
                    string.Format(await _localizationService.GetResourceAsync("Plugins.FNS.PFCHKO.Notifications.ConfigurationError"),
                        ex.Message),
                    true
                );
            }

            return redirectToPaymentPostFinanceCheckoutConfigure();
        }
	}
}
