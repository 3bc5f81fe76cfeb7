// Stand-in for nopCommerce: Nop.Services.Catalog.IPriceFormatter (prices as text).
using Nop.Core.Domain.Directory;

namespace Nop.Services.Catalog;

public partial interface IPriceFormatter
{
    /// <summary>The amount (already in the working currency) formatted in the working currency.</summary>
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);

    /// <summary>The amount (already in the target currency) formatted in that currency.</summary>
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency);
}
