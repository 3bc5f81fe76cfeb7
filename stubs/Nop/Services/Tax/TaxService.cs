// Stand-in for nopCommerce: Nop.Services.Tax.TaxService.
// The stand-in has no tax categories or tax providers, so every rate is 0 and prices are the same with and without tax.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Tax;

public partial class TaxService : ITaxService
{
    public virtual Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
    {
        return Task.FromResult((price, decimal.Zero));
    }

    public virtual Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer)
    {
        return Task.FromResult((price, decimal.Zero));
    }
}
