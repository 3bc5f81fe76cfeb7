/*
 * Small helpers for the payment manager: reading pending checkout and earlier transaction attempt
 * attributes, finding the customer's chosen pickup or shipping name, checking per-order
 * in-progress flags in the static cache, debug logging, and turning a store address into a
 * PostFinance address. The capture and refund flags are read with a default of false, so a missing
 * cache entry means no operation is running; VoidAsync sets the capture flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    private async Task<IList<GenericAttribute>> GetPendingCheckoutAttributesAsync(int customerId, int storeId)
    {
        string keyGroup = a.bzj("", 61985);
        string key = PostFinanceCheckoutDefaults.PendingCheckoutAttribute;
        // Rows for this customer and key match either the given store or store 0, and they are
        // returned newest id first, so the latest entry is at index 0.
        IList<GenericAttribute> attributes = await _genericAttributeRepository.GetAllAsync(query =>
            query.Where(ga => ga.EntityId == customerId && ga.KeyGroup == keyGroup && ga.Key == key && (ga.StoreId == storeId || ga.StoreId == 0)),
            null, true);
        return attributes.OrderByDescending(ga => ga.Id).ToList();
    }

    private async Task<IList<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)>> GetPreviousTransactionAttemptsAsync(Order order)
    {
        // The stored string attribute is passed to ParseAttempts, which turns it into tuples of
        // transaction id, amount, currency and rate.
        return PostFinancePendingCheckout.ParseAttempts(await _genericAttributeService.GetAttributeAsync<string>(order, PostFinanceCheckoutDefaults.PreviousTransactionsAttribute));
    }

    private async Task<PickupPoint> GetSelectedPickupPointAsync(Customer customer, int storeId)
    {
        // With pickup in store disabled, any stored pickup point is ignored.
        if (!_shippingSettings.AllowPickupInStore)
        {
            return null;
        }
        return await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId);
    }

    private async Task<string> GetSelectedShippingNameAsync(Customer customer, int storeId)
    {
        // A named pickup point wins over the shipping option; names are trimmed, and a blank
        // result gives null.
        PickupPoint pickupPoint = await GetSelectedPickupPointAsync(customer, storeId);
        if (!string.IsNullOrWhiteSpace(pickupPoint?.Name))
        {
            return pickupPoint.Name.Trim();
        }
        ShippingOption shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
        return string.IsNullOrWhiteSpace(shippingOption?.Name) ? null : shippingOption.Name.Trim();
    }

    private async Task<bool> IsCaptureInProgressAsync(Order order)
    {
        // The cache key is formatted with the order id, so each order has its own flag.
        CacheKey cacheKey = new CacheKey(string.Format(PostFinanceCheckoutDefaults.CaptureInProgressCacheKey, order.Id));
        return await _staticCacheManager.GetAsync<bool>(cacheKey, () => false);
    }

    private async Task<bool> IsRefundInProgressAsync(Order order)
    {
        CacheKey cacheKey = new CacheKey(string.Format(PostFinanceCheckoutDefaults.RefundInProgressCacheKey, order.Id));
        return await _staticCacheManager.GetAsync<bool>(cacheKey, () => false);
    }

    private async Task LogDebugAsync(string message)
    {
        // Nothing is written unless debug info is on and a logger exists, so callers may call this
        // without checking either.
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    private async Task<PostFinanceAddressCreate> CreateAddressAsync(Address address)
    {
        if (address == null)
        {
            return null;
        }
        Country country = address.CountryId.HasValue ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
        // An address without a country that has a two-letter ISO code, or without a city, gives
        // null instead of a partial address.
        if (country == null || string.IsNullOrWhiteSpace(country.TwoLetterIsoCode) || string.IsNullOrWhiteSpace(address.City))
        {
            return null;
        }
        StateProvince stateProvince = address.StateProvinceId.HasValue ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value) : null;
        string text = (address.Address1 ?? "").Trim();
        // Address2 is appended to Address1 with a separator when both are present, or used on its
        // own when Address1 is blank.
        if (!string.IsNullOrWhiteSpace(address.Address2))
        {
            text = ((!string.IsNullOrWhiteSpace(text)) ? (text + a.bzj("", 59112) + address.Address2.Trim()) : address.Address2.Trim());
        }
        // Fields are cut to the configured maximum lengths and passed through NormalizeOptional,
        // the country code is upper-cased, and the email is kept only when it is valid and already
        // within EmailMaxLength, since it is never truncated.
        return new PostFinanceAddressCreate
        {
            Country = country.TwoLetterIsoCode.Trim().ToUpperInvariant(),
            GivenName = NormalizeOptional(PostFinanceAmountHelper.Truncate(address.FirstName, PostFinanceCheckoutDefaults.AddressNameMaxLength)),
            FamilyName = NormalizeOptional(PostFinanceAmountHelper.Truncate(address.LastName, PostFinanceCheckoutDefaults.AddressNameMaxLength)),
            OrganizationName = NormalizeOptional(PostFinanceAmountHelper.Truncate(address.Company, PostFinanceCheckoutDefaults.AddressNameMaxLength)),
            Street = NormalizeOptional(PostFinanceAmountHelper.Truncate(text, PostFinanceCheckoutDefaults.StreetMaxLength)),
            Postcode = NormalizeOptional(PostFinanceAmountHelper.Truncate(address.ZipPostalCode, PostFinanceCheckoutDefaults.PostcodeMaxLength)),
            City = PostFinanceAmountHelper.Truncate(address.City, PostFinanceCheckoutDefaults.AddressNameMaxLength),
            PostalState = NormalizeOptional(PostFinanceAmountHelper.Truncate(stateProvince?.Name, PostFinanceCheckoutDefaults.AddressNameMaxLength)),
            EmailAddress = ((CommonHelper.IsValidEmail(address.Email) && address.Email.Trim().Length <= PostFinanceCheckoutDefaults.EmailMaxLength) ? address.Email.Trim() : null),
            PhoneNumber = NormalizeOptional(PostFinanceAmountHelper.Truncate(address.PhoneNumber, PostFinanceCheckoutDefaults.AddressNameMaxLength))
        };
    }
}
