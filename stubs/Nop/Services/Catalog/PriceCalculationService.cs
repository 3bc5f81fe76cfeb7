// Stand-in for nopCommerce: Nop.Services.Catalog.PriceCalculationService (currencies here all round to 0.01).
using Nop.Core.Domain.Directory;

namespace Nop.Services.Catalog;

public partial class PriceCalculationService : IPriceCalculationService
{
    public virtual Task<decimal> RoundPriceAsync(decimal value, Currency currency = null)
    {
        return Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }
}
