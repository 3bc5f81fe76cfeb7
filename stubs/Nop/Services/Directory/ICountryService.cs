// Stand-in for nopCommerce: Nop.Services.Directory.ICountryService (countries, kept in memory).
using Nop.Core.Domain.Directory;

namespace Nop.Services.Directory;

public partial interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);

    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);

    Task InsertCountryAsync(Country country);
}
