/*
 * Helpers for the PostFinance Checkout settings page: pick the store to act on, write debug logs,
 * show any licence warning, and fill the configuration model's list of payment methods. Method
 * loading runs in a fixed order. It checks credentials, fetches the space's method configurations
 * through the payment manager, and turns any fetch failure into a localized MethodListError. Only
 * then does it build one list entry per usable configuration, pre-selecting those whose IDs are in
 * the stored allowed list.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

public partial class PostFinanceCheckoutSettingsController : BaseAdminController
{
    #region Utilites

    protected virtual async Task<int> GetActiveStoreScopeConfigurationAsync(int storeScope)
    {
        // A positive scope is used as given; a scope of 0, the host's "all stores" scope, falls
        // back to the current store, so a call with 0 in store 1 returns 1.
        return storeScope > 0 ? storeScope : (await _storeContext.GetCurrentStoreAsync()).Id;
    }

    protected virtual async Task LogMessageAsync(string message)
    {
        // Messages are dropped unless the debug flag is set.
        if (debug)
            await zendatraLogger.LogMessageAsync(message);
    }

    protected virtual async Task DisplayMessageAboutLicenceAsync()
    {
        var message = await demo.GetMessageAboutLicenceAsync();
        // A null or empty licence message raises no warning.
        if (!string.IsNullOrEmpty(message))
            WarningNotification(message, true);
    }

    private async Task PrepareMethodConfigurationsAsync(ConfigurationModel model, PostFinanceCheckoutSettings settings)
    {
        // Cleared first, so each early return below leaves the list marked as not loaded.
        model.MethodListLoaded = false;
        // Without credentials no API call is made and the view gets the credentials prompt
        // instead.
        if (!_paymentManager.HasCredentials(settings))
        {
            model.MethodListError = await _localizationService.GetResourceAsync("Admin.PaymentMethods.List.NotLoaded.NoCredentials");
            return;
        }

        IList<PostFinancePaymentMethodConfiguration> configurations;
        try
        {
            configurations = await _paymentManager.GetPaymentMethodConfigurationsAsync(settings);
        }
        catch (PostFinanceException pfe)
        {
            // API errors are logged as warnings with the space ID, and the user sees the text from
            // DescribeApiFailure inserted into the "{0}" of the error resource.
            await _logger.WarningAsync($"Failed to get the list of PostFinance payment methods for space {settings.SpaceId}: {pfe.Message}", pfe);
            model.MethodListError = string.Format(await _localizationService.GetResourceAsync("Admin.PaymentMethods.List.NotLoaded.Error"), DescribeApiFailure(pfe, settings.SpaceId));
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is logged as an error, and its raw message fills the same
            // placeholder.
            await _logger.ErrorAsync($"Failed to get the list of PostFinance payment methods: {ex.Message}", ex);
            model.MethodListError = string.Format(await _localizationService.GetResourceAsync("Admin.PaymentMethods.List.NotLoaded.Error"), ex.Message);
            return;
        }

        var allowedConfigurationIds = ParseNormalisedIdList(settings.AllowedPaymentMethodConfigurationIds);

        // Null entries and IDs of 0 or less are skipped.
        foreach (var configuration in configurations.Where(m => m != null && m.Id > 0))
        {
            model.AvailableMethods.Add(new ConfigurationModel.PaymentMethodListModel
            {
                Id = configuration.Id,
                Name = !string.IsNullOrWhiteSpace(configuration.DisplayName)
                    ? configuration.DisplayName
                    : $"Payment method {configuration.Id}",
                State = configuration.State,
                PaymentMethodName = configuration.PaymentMethodName,
                ImageUrl = Uri.TryCreate(configuration.ResolvedImageUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? configuration.ResolvedImageUrl : null,
                IsActive = string.Equals(configuration.State, "ACTIVE", StringComparison.OrdinalIgnoreCase),
                Selected = allowedConfigurationIds.Contains(configuration.Id)
            });
        }

        // An empty result, or one where every entry was skipped, counts as not loaded and shows
        // the generic message.
        model.MethodListLoaded = model.AvailableMethods.Any();
        if (!model.MethodListLoaded)
            model.MethodListError = await _localizationService.GetResourceAsync("Admin.PaymentMethods.List.NotLoaded.Generic");
    }

    #endregion Utilites
}
