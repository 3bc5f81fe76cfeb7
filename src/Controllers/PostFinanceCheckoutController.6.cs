using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutController : BasePaymentController
    {
        public async Task<IActionResult> RedirectToPostFinanceCheckoutHPP(string message = "", string backToCheckout = null, string backToCheckoutText = null)
        {
            bool isAjax = Request.Headers["X-Requested-With"].Contains(global::a.bzj("", 57609));

            // Helper function to handle AJAX or error page
            async Task<IActionResult> ErrorOrAjaxAsync(string errorMessage)
            {
                if (isAjax)
                    return ErrorJson(errorMessage);

                return await Error(errorMessage, backToCheckout, backToCheckoutText);
            }

            // Helper function to handle AJAX or redirect
            IActionResult RedirectOrAjax(string url) => isAjax ? RedirectJson(url) : Redirect(url);

            // Handle error messages
            if (!string.IsNullOrEmpty(message))
                return await ErrorOrAjaxAsync(message);

            // Handle no receipt state by redirecting to intermediate endpoint
            if (await HandlePaymentMethodSelectedAsync())
            {
                var intermediateUrl = _pluginService.GetRedirectUrl();
                return RedirectOrAjax(intermediateUrl);
            }

            // Handle redirect method
            if (await IsRedirectMethodAsync())
            {
                var redirectionUrl = await GetRedirectionUrlResourceAsync();
                var transactionErrorString = await GetTransactionErrorResourceAsync();

                if (!string.IsNullOrEmpty(redirectionUrl))
                    return RedirectOrAjax(redirectionUrl);

                return await Error(transactionErrorString, backToCheckout, backToCheckoutText);
            }

            // if no method is selected and no redirect method is defined
            var noMethodErrorString = await _localizationService.GetResourceAsync(global::a.bzj("", 57855));
            var resultUrl = Url.RouteUrl(global::a.bzj("", 57822), new { area = global::a.bzj("", 57817) });

            return RedirectOrAjax(resultUrl);
        }

        private async Task<string> GetCheckoutResourceAsync() =>
            await _localizationService.GetResourceAsync(global::a.bzj("", 57609));

        private async Task<string> GetRedirectionUrlResourceAsync() =>
            await _localizationService.GetResourceAsync(global::a.bzj("", 57410));

        private async Task<string> GetTransactionErrorResourceAsync() =>
            await _localizationService.GetResourceAsync(global::a.bzj("", 63250));
    }
}
