// Stand-in for nopCommerce: Nop.Services.Configuration.ISettingService (settings per store, falling back to all stores = 0).
using System.Linq.Expressions;
using Nop.Core.Configuration;

namespace Nop.Services.Configuration;

public partial interface ISettingService
{
    /// <summary>Settings of the store: each property from the store's value, else the value for all stores, else its default.</summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    /// <summary>Settings of the type for the store (as the generic form).</summary>
    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    /// <summary>Saves every property for the store.</summary>
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    /// <summary>Saves one property for the store.</summary>
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>Saves the property for the store when it is overridden there (or the store is 0), else deletes the store's value.</summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>Whether the property has a value saved for exactly this store.</summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    /// <summary>Deletes all values of the settings type, for every store.</summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    /// <summary>Value saved under the key (for the store, or for all stores if asked), converted to T; else the default value.</summary>
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    /// <summary>Key of a settings property ("settingsclass.property", lower case).</summary>
    string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new();

    Task ClearCacheAsync();
}
