// Stand-in for nopCommerce: Nop.Services.Configuration.SettingService, kept in memory.
// Each property is stored as key "<settingsclass>.<property>" (lower case) per store id, its value as a string:
// List<string> comma-separated, types with a string converter in the invariant culture, other types as JSON.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Nop.Core.Configuration;

namespace Nop.Services.Configuration;

public partial class SettingService : ISettingService
{
    /// <summary>
    /// Values live only in this dictionary and are lost when the process ends, unlike nopCommerce,
    /// which keeps settings in its database.
    /// </summary>
    private readonly ConcurrentDictionary<(string Key, int StoreId), string> _settings = new();

    protected static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);
    }

    protected static string GetKey(Type type, PropertyInfo property)
    {
        return $"{type.Name}.{property.Name}".ToLowerInvariant();
    }

    protected internal static string ToStoredValue(object value, Type type)
    {
        if (value == null)
            return string.Empty;

        if (value is IEnumerable<string> list)
            return string.Join(",", list);

        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)))
            return converter.ConvertToInvariantString(value);

        return JsonConvert.SerializeObject(value);
    }

    protected internal static object FromStoredValue(string value, Type type)
    {
        if (type == typeof(string))
            return value;

        if (type.IsAssignableFrom(typeof(List<string>)))
            return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(typeof(string)))
            return string.IsNullOrEmpty(value) && Nullable.GetUnderlyingType(type) != null ? null : converter.ConvertFromInvariantString(value);

        return JsonConvert.DeserializeObject(value, type);
    }

    protected internal static PropertyInfo GetProperty<TSettings, T>(Expression<Func<TSettings, T>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;

        return (body as MemberExpression)?.Member as PropertyInfo
            ?? throw new ArgumentException($"Expression '{keySelector}' does not name a property.", nameof(keySelector));
    }

    protected virtual bool TryGetValue(string key, int storeId, bool loadSharedValueIfNotFound, out string value)
    {
        key = key.Trim().ToLowerInvariant();

        return _settings.TryGetValue((key, storeId), out value)
            || (loadSharedValueIfNotFound && storeId > 0 && _settings.TryGetValue((key, 0), out value));
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return (T)await LoadSettingAsync(typeof(T), storeId);
    }

    public virtual Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);

        foreach (var property in GetSettingProperties(type))
        {
            if (!TryGetValue(GetKey(type, property), storeId, true, out var value))
                continue;

            try
            {
                property.SetValue(settings, FromStoredValue(value, property.PropertyType));
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException or JsonException)
            {
                //a value that does not convert leaves the default
            }
        }

        return Task.FromResult(settings);
    }

    public virtual Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties(typeof(T)))
            _settings[(GetKey(typeof(T), property), storeId)] = ToStoredValue(property.GetValue(settings), property.PropertyType);

        return Task.CompletedTask;
    }

    /// <summary>
    /// clearCache has no effect here, unlike nopCommerce, which uses it to decide whether to clear
    /// its settings cache after the save.
    /// </summary>
    public virtual Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        var property = GetProperty(keySelector);
        _settings[(GetKey(typeof(T), property), storeId)] = ToStoredValue(property.GetValue(settings), property.PropertyType);

        return Task.CompletedTask;
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (storeId > 0)
            _settings.TryRemove((GetSettingKey(settings, keySelector), storeId), out _);
    }

    public virtual Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        return Task.FromResult(_settings.ContainsKey((GetSettingKey(settings, keySelector), storeId)));
    }

    public virtual Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        foreach (var key in _settings.Keys.Where(key => key.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _settings.TryRemove(key, out _);

        return Task.CompletedTask;
    }

    public virtual Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key) || !TryGetValue(key, storeId, loadSharedValueIfNotFound, out var value))
            return Task.FromResult(defaultValue);

        return Task.FromResult((T)FromStoredValue(value, typeof(T)));
    }

    public virtual string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new()
    {
        return GetKey(typeof(TSettings), GetProperty(keySelector));
    }

    public virtual Task ClearCacheAsync()
    {
        //values are read from memory on every load: there is no settings cache to clear
        return Task.CompletedTask;
    }
}
