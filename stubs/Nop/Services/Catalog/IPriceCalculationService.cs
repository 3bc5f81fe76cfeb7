// Stand-in for nopCommerce: Nop.Services.Catalog.IPriceCalculationService (the rounding the plugin uses).
using Nop.Core.Domain.Directory;

namespace Nop.Services.Catalog;

public partial interface IPriceCalculationService
{
    /// <summary>Rounds to the currency's two decimals (nopCommerce's default rounding).</summary>
    Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
}
