/*
 * Renders a customer-facing error page: each action builds an ErrorMessageModel holding a return
 * link and text plus warning messages, then renders the view whose path ResolveViewPathHelper
 * returns for that action's view name. The older action takes one warning, while
 * ErrorMessage2Async takes a sequence and filters it first.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Security;
using System.Text.Json;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;

/// <summary>
/// Represents the controller class used to confirm PostFinance.Checkout payments.
/// </summary>
public partial class PostFinanceCheckoutController : BasePaymentController
{
    [Obsolete("Replaced with ErrorMessage2Async")]
    public async Task<IActionResult> ErrorMessageAsync(string returnUrl, string returnText, string warning)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText,
        };

        // The single warning is added as passed, so a null or blank value still becomes an entry
        // in the list.
        model.Warnings.Add(warning);
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("ErrorMessage");
        return View(viewPath, model);
    }

    public async Task<IActionResult> ErrorMessage2Async(string returnUrl, string returnText, IEnumerable<string> warnings)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText,
        };

        // Null, empty and whitespace-only entries are skipped and exact duplicates kept once, so
        // ["A", "", "A", "B"] yields ["A", "B"]; a null sequence makes Where throw
        // ArgumentNullException.
        foreach (var warning in warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct())
            model.Warnings.Add(warning);

        // The view name differs from the older action's "ErrorMessage", so each action renders its
        // own view.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("ErrorMessage2");
        return View(viewPath, model);
    }
}
