// Stand-in for nopCommerce: Nop.Services.Common.IAddressService (addresses, kept in memory).
using Nop.Core.Domain.Common;

namespace Nop.Services.Common;

public partial interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);

    Task InsertAddressAsync(Address address);

    /// <summary>A copy of the address without its identifier (not saved).</summary>
    Address CloneAddress(Address address);
}
