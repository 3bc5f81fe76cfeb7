// Stand-in for nopCommerce: Nop.Services.Catalog.PriceFormatter
// (the currency's custom format, else its display locale's currency format, else "N" and the currency code; no tax suffix).
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Directory;

namespace Nop.Services.Catalog;

public partial class PriceFormatter : IPriceFormatter
{
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IWorkContext _workContext;

    public PriceFormatter(IPriceCalculationService priceCalculationService, IWorkContext workContext)
    {
        _priceCalculationService = priceCalculationService;
        _workContext = workContext;
    }

    /// <summary>
    /// In this stub showTax has no effect, unlike nopCommerce, which uses it to add a tax suffix
    /// when the tax settings ask for one.
    /// </summary>
    public virtual async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
    {
        return await FormatPriceAsync(price, showCurrency, await _workContext.GetWorkingCurrencyAsync());
    }

    public virtual async Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency)
    {
        var amount = await _priceCalculationService.RoundPriceAsync(price, targetCurrency);

        if (!showCurrency || targetCurrency == null)
            return amount.ToString("N", CultureInfo.InvariantCulture);

        if (!string.IsNullOrEmpty(targetCurrency.CustomFormatting))
            return amount.ToString(targetCurrency.CustomFormatting, CultureInfo.InvariantCulture);

        if (!string.IsNullOrEmpty(targetCurrency.DisplayLocale))
            return amount.ToString("C", new CultureInfo(targetCurrency.DisplayLocale));

        return $"{amount.ToString("N", CultureInfo.InvariantCulture)} ({targetCurrency.CurrencyCode})";
    }
}
