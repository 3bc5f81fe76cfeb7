// Stand-in for nopCommerce: Nop.Services.Directory.ICurrencyService (currencies and conversion by their rates).
using Nop.Core.Domain.Directory;

namespace Nop.Services.Directory;

public partial interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    /// <summary>Currencies by display order: published ones unless showHidden; only those mapped to the store when storeId > 0.</summary>
    Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);

    Task InsertCurrencyAsync(Currency currency);

    /// <summary>amount × exchangeRate.</summary>
    decimal ConvertCurrency(decimal amount, decimal exchangeRate);

    /// <summary>Converts from the primary store currency (CurrencySettings.PrimaryStoreCurrencyId) through the currencies' rates.</summary>
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode);
}
