// Stand-in for nopCommerce: Nop.Core.IStoreContext (store context; implemented by the services stand-in).
using Nop.Core.Domain.Stores;

namespace Nop.Core;

public partial interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    Task<int> GetActiveStoreScopeConfigurationAsync();
}
