// Stand-in for nopCommerce: Nop.Web.Framework.WebStoreContext (IStoreContext).
// Current store: the one whose Url (or one of whose comma-separated Hosts) has the request's host, else the first store;
// null when no store exists yet. Admin store scope: 0 with fewer than two stores, else the store id saved on the current
// customer under "AdminAreaStoreScopeConfiguration" (0 = all stores).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace Nop.Web.Framework;

public partial class WebStoreContext : IStoreContext
{
    public const string AdminAreaStoreScopeConfigurationAttribute = "AdminAreaStoreScopeConfiguration";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IServiceProvider _serviceProvider;
    private readonly IStoreService _storeService;

    private Store _cachedStore;

    public WebStoreContext(IHttpContextAccessor httpContextAccessor, IServiceProvider serviceProvider, IStoreService storeService)
    {
        _httpContextAccessor = httpContextAccessor;
        _serviceProvider = serviceProvider;
        _storeService = storeService;
    }

    protected static bool HasHost(Store store, string host)
    {
        if (Uri.TryCreate(store.Url, UriKind.Absolute, out var url) && url.Host.Equals(host, StringComparison.InvariantCultureIgnoreCase))
            return true;

        return (store.Hosts ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(storeHost => storeHost.Equals(host, StringComparison.InvariantCultureIgnoreCase));
    }

    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        if (_cachedStore != null)
            return _cachedStore;

        var stores = await _storeService.GetAllStoresAsync();
        var host = _httpContextAccessor.HttpContext?.Request.Host.Host;

        _cachedStore = (string.IsNullOrEmpty(host) ? null : stores.FirstOrDefault(store => HasHost(store, host)))
            ?? stores.FirstOrDefault();

        return _cachedStore;
    }

    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var stores = await _storeService.GetAllStoresAsync();
        if (stores.Count < 2)
            return 0;

        var customer = await _serviceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
        var storeId = await _serviceProvider.GetRequiredService<IGenericAttributeService>()
            .GetAttributeAsync<int>(customer, AdminAreaStoreScopeConfigurationAttribute);

        return stores.Any(store => store.Id == storeId) ? storeId : 0;
    }
}
