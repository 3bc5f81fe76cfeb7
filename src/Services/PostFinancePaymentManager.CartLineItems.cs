/*
 * Builds the line items sent with a cart transaction. It collects the cart's line sources and
 * looks up the localized rounding item name. It then hands both to
 * PostFinanceLineItemBuilder.Build, together with the currency rate, the authorization amount and
 * the currency code, and returns the builder's list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Core.Domain.Shipping;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        /// <summary>
        /// Builds line items for a PostFinance transaction.
        /// Delegates line collection and item construction to dedicated helpers.
        /// </summary>
        async Task<List<PostFinanceLineItemCreate>> BuildLineItemsAsync(
            IList<ShoppingCartItem> cart,
            Customer customer,
            int storeId,
            int languageId,
            decimal rate,
            decimal amount,
            string currencyCode)
        {
            // Sources come from the same collection the cart transaction uses, so the line ids
            // match those of the order transaction.
            var sources = await BuildCartLineSourcesAsync(cart, customer, storeId, languageId);
            string itemName = await _localizationService.GetResourceAsync(PostFinanceCheckoutDefaults.RoundingResourceName);
            // Rate, target amount and currency are passed through unchanged; the final lines are
            // shaped by the builder, not here.
            return PostFinanceLineItemBuilder.Build(sources, rate, amount, currencyCode, itemName);
        }


    }
}
