// Stand-in for nopCommerce: Nop.Services.Localization.LocalizationService
// (resource strings in the in-memory LocaleStringResource repository, localized values in LocalizedValueStore).
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace Nop.Services.Localization;

public partial class LocalizationService : ILocalizationService
{
    private const string SETTING_KEY_GROUP = "Setting";

    private readonly ILanguageService _languageService;
    private readonly ILogger _logger;
    private readonly IRepository<LocaleStringResource> _lsrRepository;
    private readonly ISettingService _settingService;
    private readonly IWorkContext _workContext;
    private readonly LocalizedValueStore _localizedValues;

    public LocalizationService(ILanguageService languageService,
        ILogger logger,
        IRepository<LocaleStringResource> lsrRepository,
        ISettingService settingService,
        IWorkContext workContext,
        LocalizedValueStore localizedValues)
    {
        _languageService = languageService;
        _logger = logger;
        _lsrRepository = lsrRepository;
        _settingService = settingService;
        _workContext = workContext;
        _localizedValues = localizedValues;
    }

    protected virtual async Task<bool> UseLocalizedValueAsync(int languageId, bool ensureTwoPublishedLanguages)
    {
        return languageId > 0 && (!ensureTwoPublishedLanguages || (await _languageService.GetAllLanguagesAsync()).Count > 1);
    }

    public virtual async Task<string> GetResourceAsync(string resourceKey)
    {
        var language = await _workContext.GetWorkingLanguageAsync();

        // With no working language this stub returns the key itself, unlike nopCommerce, which
        // returns an empty string.
        return language == null ? resourceKey ?? string.Empty : await GetResourceAsync(resourceKey, language.Id);
    }

    public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true,
        string defaultValue = "", bool returnEmptyIfNotFound = false)
    {
        resourceKey = (resourceKey ?? string.Empty).Trim();

        var resource = _lsrRepository.Table.FirstOrDefault(lsr =>
            lsr.LanguageId == languageId && lsr.ResourceName.Equals(resourceKey, StringComparison.InvariantCultureIgnoreCase));
        // A stored resource with an empty value is returned as the empty string here, whereas
        // nopCommerce treats an empty value as not found and falls back to the default value or
        // the key.
        if (resource != null)
            return resource.ResourceValue;

        if (logIfNotFound)
            await _logger.WarningAsync($"Resource string ({resourceKey}) is not found. Language ID = {languageId}");

        if (!string.IsNullOrEmpty(defaultValue))
            return defaultValue;

        // The key comes back trimmed but in its own case, unlike nopCommerce, which lowercases the
        // key before the lookup and so returns it lowercased when the resource is not found.
        return returnEmptyIfNotFound ? string.Empty : resourceKey;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var languageIds = languageId.HasValue
            ? new List<int> { languageId.Value }
            : (await _languageService.GetAllLanguagesAsync(true)).Select(language => language.Id).ToList();

        foreach (var id in languageIds)
        {
            foreach (var (name, value) in resources)
            {
                var resource = _lsrRepository.Table.FirstOrDefault(lsr =>
                    lsr.LanguageId == id && lsr.ResourceName.Equals(name, StringComparison.InvariantCultureIgnoreCase));

                if (resource == null)
                {
                    await _lsrRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name.Trim(), ResourceValue = value });
                    continue;
                }

                resource.ResourceValue = value;
                await _lsrRepository.UpdateAsync(resource);
            }
        }
    }

    public virtual async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
    {
        var names = new HashSet<string>(resourceNames, StringComparer.InvariantCultureIgnoreCase);

        foreach (var resource in _lsrRepository.Table
                     .Where(lsr => (!languageId.HasValue || lsr.LanguageId == languageId.Value) && names.Contains(lsr.ResourceName))
                     .ToList())
            await _lsrRepository.DeleteAsync(resource);
    }

    public virtual async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity, ILocalizedEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        var property = SettingService.GetProperty(keySelector);

        var result = returnDefaultValue ? keySelector.Compile()(entity) : default;

        languageId ??= (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        if (await UseLocalizedValueAsync(languageId.Value, ensureTwoPublishedLanguages)
            && _localizedValues.Values.TryGetValue((typeof(TEntity).Name, entity.Id.ToString(), property.Name, languageId.Value), out var localized)
            && !string.IsNullOrEmpty(localized))
            result = (TPropType)Convert.ChangeType(localized, Nullable.GetUnderlyingType(typeof(TPropType)) ?? typeof(TPropType));

        return result;
    }

    public virtual async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TSettings : ISettings, new()
    {
        var key = _settingService.GetSettingKey(settings, keySelector);
        var value = await _settingService.GetSettingByKeyAsync<string>(key, null, storeId, true);
        if (value == null)
            return null;

        var result = returnDefaultValue ? value : null;
        if (await UseLocalizedValueAsync(languageId, ensureTwoPublishedLanguages)
            && _localizedValues.Values.TryGetValue((SETTING_KEY_GROUP, key, "Value", languageId), out var localized)
            && !string.IsNullOrEmpty(localized))
            result = localized;

        return result;
    }

    public virtual async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, string value) where TSettings : ISettings, new()
    {
        var key = _settingService.GetSettingKey(settings, keySelector);

        //localized values belong to the setting saved for all stores
        if (await _settingService.GetSettingByKeyAsync<string>(key) == null)
            return;

        if (string.IsNullOrEmpty(value))
            _localizedValues.Values.TryRemove((SETTING_KEY_GROUP, key, "Value", languageId), out _);
        else
            _localizedValues.Values[(SETTING_KEY_GROUP, key, "Value", languageId)] = value;
    }
}

/// <summary>Localized values by (key group, entity key, property, language id); one instance per application.</summary>
public partial class LocalizedValueStore
{
    public ConcurrentDictionary<(string KeyGroup, string EntityKey, string LocaleKey, int LanguageId), string> Values { get; } = new();
}
