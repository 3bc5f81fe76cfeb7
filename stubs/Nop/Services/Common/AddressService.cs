// Stand-in for nopCommerce: Nop.Services.Common.AddressService (over the in-memory repository).
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public virtual async Task<Address> GetAddressByIdAsync(int addressId)
    {
        return await _addressRepository.GetByIdAsync(addressId);
    }

    public virtual async Task InsertAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;

        // This stub saves CountryId and StateProvinceId exactly as given, unlike nopCommerce,
        // which changes a value of 0 in either one to null before the insert.
        await _addressRepository.InsertAsync(address);
    }

    public virtual Address CloneAddress(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        // This copy leaves out FaxNumber and CustomAttributes, unlike nopCommerce's CloneAddress,
        // which copies both.
        return new Address
        {
            FirstName = address.FirstName,
            LastName = address.LastName,
            Email = address.Email,
            Company = address.Company,
            CountryId = address.CountryId,
            StateProvinceId = address.StateProvinceId,
            County = address.County,
            City = address.City,
            Address1 = address.Address1,
            Address2 = address.Address2,
            ZipPostalCode = address.ZipPostalCode,
            PhoneNumber = address.PhoneNumber,
            CreatedOnUtc = address.CreatedOnUtc
        };
    }
}
