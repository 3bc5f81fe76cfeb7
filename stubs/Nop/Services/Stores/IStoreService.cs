// Stand-in for nopCommerce: Nop.Services.Stores.IStoreService (stores, kept in memory).
using Nop.Core.Domain.Stores;

namespace Nop.Services.Stores;

public partial interface IStoreService
{
    /// <summary>Stores by display order.</summary>
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);

    Task InsertStoreAsync(Store store);
}
