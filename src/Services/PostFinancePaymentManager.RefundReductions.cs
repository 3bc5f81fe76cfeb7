/*
 * Spreads an amount over line items as per-unit price reductions and never changes any quantity.
 * Items are taken largest total first, and each gets the biggest per-unit cut that, multiplied by
 * its quantity, still fits in what remains. A second pass then puts leftover cents on
 * single-quantity items. The list is returned only when the remainder reaches exactly zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services
{
    public partial class PostFinancePaymentManager : IPostFinancePaymentManager
    {
        /// <summary>
        /// Build line item unit price reductions that together cover the given amount.
        /// </summary>
        /// <param name="lineItems">Transaction line items</param>
        /// <param name="amount">Amount to cover by reductions</param>
        /// <param name="currencyCode">Transaction currency code</param>
        /// <returns>Line item reductions or <c>null</c> if the exact amount cannot be covered</returns>
        private static List<PostFinanceLineItemReductionCreate> BuildPartialLineItemReductions(
            IList<PostFinanceLineItem> lineItems,
            decimal amount,
            string currencyCode)
        {
            List<PostFinanceLineItemReductionCreate> reductions = new List<PostFinanceLineItemReductionCreate>();

            // Reduce line items one by one until the exact amount is covered, without changing quantities.
            if (lineItems == null || !lineItems.Any())
                return null;

            // Holds the part of amount not yet covered. A zero or negative amount adds no
            // reduction, so the method returns null.
            decimal remainingAmount = amount;

            // Drops items that have no id, no quantity or no positive total, so the division by
            // Quantity below never sees zero.
            List<PostFinanceLineItem> candidates = lineItems
                .Where(l => l != null
                    && !string.IsNullOrWhiteSpace(l.UniqueId)
                    && l.Quantity > 0
                    && l.AmountIncludingTax > 0)
                .OrderByDescending(l => l.AmountIncludingTax)
                .ToList();

            foreach (PostFinanceLineItem lineItem in candidates)
            {
                if (remainingAmount <= 0)
                    break;

                // When no unit price is set, the unit amount is the line total divided by
                // quantity, rounded to the currency.
                decimal unitAmount = lineItem.UnitPriceIncludingTax > 0
                    ? lineItem.UnitPriceIncludingTax
                    : PostFinanceAmountHelper.Round(lineItem.AmountIncludingTax / lineItem.Quantity, currencyCode);

                // Rounding down keeps the per-unit cut times quantity at or under the remainder.
                // With two-decimal rounding, 10.00 over 3 units gives 3.33 each, which covers 9.99
                // and leaves 0.01. The cap stops a unit price from going below zero.
                decimal reductionPerUnit = Math.Min(
                    PostFinanceAmountHelper.RoundDown(remainingAmount / lineItem.Quantity, currencyCode),
                    unitAmount);

                // A remainder too small to split over the quantity rounds down to zero, for
                // example 0.01 over 3 units, so the item is skipped.
                if (reductionPerUnit <= 0)
                    continue;

                reductions.Add(new PostFinanceLineItemReductionCreate
                {
                    LineItemUniqueId = lineItem.UniqueId,
                    QuantityReduction = 0,
                    UnitPriceReduction = reductionPerUnit
                });

                // Subtracts the cut for the whole line, rounded to the currency, so the final
                // check compares exact amounts.
                remainingAmount = PostFinanceAmountHelper.Round(remainingAmount - reductionPerUnit * lineItem.Quantity, currencyCode);
            }

            // Single-quantity items take the leftover from uneven division, because a cent off
            // their unit price is exactly a cent off their total.
            if (remainingAmount > 0)
            {
                foreach (PostFinanceLineItem lineItem in candidates.Where(l => l.Quantity == 1))
                {
                    if (remainingAmount <= 0)
                        break;

                    decimal unitAmount = lineItem.UnitPriceIncludingTax > 0
                        ? lineItem.UnitPriceIncludingTax
                        : lineItem.AmountIncludingTax;

                    // An item reduced in the first pass has its reduction extended rather than
                    // duplicated. The total cut is capped at the item's unit amount.
                    PostFinanceLineItemReductionCreate existingReduction = reductions.FirstOrDefault(r => r.LineItemUniqueId == lineItem.UniqueId);
                    decimal existingUnitReduction = existingReduction?.UnitPriceReduction ?? 0;
                    decimal maxAdditionalReduction = unitAmount - existingUnitReduction;

                    if (maxAdditionalReduction <= 0)
                        continue;

                    decimal additionalReduction = Math.Min(maxAdditionalReduction, remainingAmount);
                    if (existingReduction == null)
                    {
                        reductions.Add(new PostFinanceLineItemReductionCreate
                        {
                            LineItemUniqueId = lineItem.UniqueId,
                            QuantityReduction = 0,
                            UnitPriceReduction = additionalReduction
                        });
                    }
                    else
                    {
                        existingReduction.UnitPriceReduction = existingUnitReduction + additionalReduction;
                    }

                    remainingAmount = PostFinanceAmountHelper.Round(remainingAmount - additionalReduction, currencyCode);
                }
            }

            // Any remainder that could not be placed, such as one larger than all items together,
            // gives null.
            return remainingAmount == 0 && reductions.Any() ? reductions : null;
        }
    }
}
