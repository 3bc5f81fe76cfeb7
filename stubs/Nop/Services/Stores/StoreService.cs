// Stand-in for nopCommerce: Nop.Services.Stores.StoreService (over the in-memory repository).
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public virtual async Task<IList<Store>> GetAllStoresAsync()
    {
        // The store list is read from the repository on each call; nopCommerce caches it.
        return await _storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));
    }

    public virtual async Task<Store> GetStoreByIdAsync(int storeId)
    {
        return await _storeRepository.GetByIdAsync(storeId);
    }

    public virtual async Task InsertStoreAsync(Store store)
    {
        await _storeRepository.InsertAsync(store);
    }
}
