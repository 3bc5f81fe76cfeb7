// Stand-in for nopCommerce: Nop.Services.Directory.CurrencyService (over the in-memory repository).
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Directory;

public partial class CurrencyService : ICurrencyService
{
    private readonly CurrencySettings _currencySettings;
    private readonly IRepository<Currency> _currencyRepository;
    private readonly IStoreMappingService _storeMappingService;

    public CurrencyService(CurrencySettings currencySettings,
        IRepository<Currency> currencyRepository,
        IStoreMappingService storeMappingService)
    {
        _currencySettings = currencySettings;
        _currencyRepository = currencyRepository;
        _storeMappingService = storeMappingService;
    }

    public virtual async Task<Currency> GetCurrencyByIdAsync(int currencyId)
    {
        return await _currencyRepository.GetByIdAsync(currencyId);
    }

    public virtual Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrEmpty(currencyCode))
            return Task.FromResult<Currency>(null);

        return Task.FromResult(_currencyRepository.Table
            .FirstOrDefault(currency => currency.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase)));
    }

    public virtual async Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0)
    {
        var currencies = await _currencyRepository.GetAllAsync(query => query
            .Where(currency => showHidden || currency.Published)
            .OrderBy(currency => currency.DisplayOrder).ThenBy(currency => currency.Id));

        if (storeId > 0)
        {
            var mapped = new List<Currency>();
            foreach (var currency in currencies)
                if (await _storeMappingService.AuthorizeAsync(currency, storeId))
                    mapped.Add(currency);
            currencies = mapped;
        }

        return currencies;
    }

    public virtual async Task InsertCurrencyAsync(Currency currency)
    {
        await _currencyRepository.InsertAsync(currency);
    }

    public virtual decimal ConvertCurrency(decimal amount, decimal exchangeRate)
    {
        if (amount != decimal.Zero && exchangeRate != decimal.Zero)
            return amount * exchangeRate;

        return decimal.Zero;
    }

    public virtual Task<decimal> ConvertCurrencyAsync(decimal amount, Currency sourceCurrencyCode, Currency targetCurrencyCode)
    {
        ArgumentNullException.ThrowIfNull(sourceCurrencyCode);
        ArgumentNullException.ThrowIfNull(targetCurrencyCode);

        if (sourceCurrencyCode.Id == targetCurrencyCode.Id || amount == decimal.Zero)
            return Task.FromResult(amount);

        if (sourceCurrencyCode.Rate == decimal.Zero)
            throw new NopException($"Exchange rate not found for currency [{sourceCurrencyCode.Name}]");

        // Divides by the source rate and multiplies by the target rate directly, whereas
        // nopCommerce converts through the primary exchange rate currency and does not divide when
        // the source is that currency, so the two give the same result only when that currency's
        // rate is 1.
        return Task.FromResult(amount / sourceCurrencyCode.Rate * targetCurrencyCode.Rate);
    }

    protected virtual async Task<Currency> GetPrimaryStoreCurrencyAsync()
    {
        return await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new NopException("Primary store currency cannot be loaded");
    }

    public virtual async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode)
    {
        return await ConvertCurrencyAsync(amount, await GetPrimaryStoreCurrencyAsync(), targetCurrencyCode);
    }
}
