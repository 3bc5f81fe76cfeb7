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
using Nop.Services.Directory;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Services;

public partial class PostFinancePaymentManager : IPostFinancePaymentManager
{
    private async Task<IList<GenericAttribute>> GetPendingCheckoutAttributesAsync(int customerId, int storeId)
    {
        string keyGroup = a.bzj("", 61985);
        string key = PostFinanceCheckoutDefaults.PendingCheckoutAttribute;
        IList<GenericAttribute> attributes = await _genericAttributeRepository.GetAllAsync((IQueryable<GenericAttribute> query) =>
            query.Where((GenericAttribute ga) => ga.EntityId == customerId && ga.KeyGroup == keyGroup && ga.Key == key && (ga.StoreId == storeId || ga.StoreId == 0)),
            (Func<ICacheKeyService, CacheKey>)null, true);
        return Enumerable.ToList<GenericAttribute>(Enumerable.OrderByDescending<GenericAttribute, int>(attributes, (GenericAttribute ga) => ga.Id));
    }

    private async Task<IList<(long TransactionId, decimal? Amount, string Currency, decimal? Rate)>> GetPreviousTransactionAttemptsAsync(Order order)
    {
        return PostFinancePendingCheckout.ParseAttempts(await _genericAttributeService.GetAttributeAsync<string>((BaseEntity)order, PostFinanceCheckoutDefaults.PreviousTransactionsAttribute, 0, (string)null));
    }

    private async Task<PickupPoint> GetSelectedPickupPointAsync(Customer customer, int storeId)
    {
        if (!_shippingSettings.AllowPickupInStore)
        {
            return null;
        }
        return await _genericAttributeService.GetAttributeAsync<PickupPoint>((BaseEntity)customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId, (PickupPoint)null);
    }

    private async Task<string> GetSelectedShippingNameAsync(Customer customer, int storeId)
    {
        PickupPoint val = await GetSelectedPickupPointAsync(customer, storeId);
        if (!string.IsNullOrWhiteSpace(val?.Name))
        {
            return val.Name.Trim();
        }
        ShippingOption val2 = await _genericAttributeService.GetAttributeAsync<ShippingOption>((BaseEntity)customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId, (ShippingOption)null);
        return string.IsNullOrWhiteSpace(val2?.Name) ? null : val2.Name.Trim();
    }

    private async Task<bool> IsCaptureInProgressAsync(Order order)
    {
        CacheKey cacheKey = new CacheKey(string.Format(PostFinanceCheckoutDefaults.CaptureInProgressCacheKey, order.Id));
        return await _staticCacheManager.GetAsync<bool>(cacheKey, (Func<bool>)(() => false));
    }

    private async Task<bool> IsRefundInProgressAsync(Order order)
    {
        CacheKey cacheKey = new CacheKey(string.Format(PostFinanceCheckoutDefaults.RefundInProgressCacheKey, order.Id));
        return await _staticCacheManager.GetAsync<bool>(cacheKey, (Func<bool>)(() => false));
    }

    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    private async Task<PostFinanceAddressCreate> CreateAddressAsync(Address address)
    {
        if ((object)address == null)
        {
            return null;
        }
        Country obj;
        if (!address.CountryId.HasValue)
        {
            obj = null;
        }
        else
        {
            ICountryService obj2 = _countryService;
            int? countryId = address.CountryId;
            obj = await obj2.GetCountryByIdAsync(countryId.Value);
        }
        Country country = obj;
        if ((object)country == null || string.IsNullOrWhiteSpace(country.TwoLetterIsoCode) || string.IsNullOrWhiteSpace(address.City))
        {
            return null;
        }
        StateProvince obj3;
        if (!address.StateProvinceId.HasValue)
        {
            obj3 = null;
        }
        else
        {
            IStateProvinceService obj4 = _stateProvinceService;
            int? stateProvinceId = address.StateProvinceId;
            obj3 = await obj4.GetStateProvinceByIdAsync(stateProvinceId.Value);
        }
        StateProvince stateProvince = obj3;
        string text = (address.Address1 ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(address.Address2))
        {
            text = ((!string.IsNullOrWhiteSpace(text)) ? (text + a.bzj("", 59112) + address.Address2.Trim()) : address.Address2.Trim());
        }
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
