// Stand-in for nopCommerce: Nop.Services.Directory.CountryService (over the in-memory repository).
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public virtual async Task<Country> GetCountryByIdAsync(int countryId)
    {
        return await _countryRepository.GetByIdAsync(countryId);
    }

    public virtual Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrEmpty(twoLetterIsoCode))
            return Task.FromResult<Country>(null);

        return Task.FromResult(_countryRepository.Table
            .FirstOrDefault(country => country.TwoLetterIsoCode.Equals(twoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)));
    }

    public virtual async Task InsertCountryAsync(Country country)
    {
        await _countryRepository.InsertAsync(country);
    }
}
