// Stand-in for nopCommerce: Nop.Services.Catalog.IProductService (products, kept in memory).
using Nop.Core.Domain.Catalog;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task InsertProductAsync(Product product);
}
