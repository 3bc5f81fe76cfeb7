// Stand-in for nopCommerce: Nop.Services.Localization.ILocalizationService (resource strings and localized values).
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;

namespace Nop.Services.Localization;

public partial interface ILocalizationService
{
    /// <summary>Resource string in the working language; the key itself when it is missing.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>Resource string in the language; when missing, the default value if given, else "" or the key.</summary>
    Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true,
        string defaultValue = "", bool returnEmptyIfNotFound = false);

    /// <summary>Adds or updates the resource strings in the language, or in every language when none is given.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>Deletes the resource strings in the language, or in every language when none is given.</summary>
    Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);

    /// <summary>Localized value of an entity property (the property's own value when there is none and returnDefaultValue).</summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity, ILocalizedEntity;

    /// <summary>Localized value of a setting (null when the setting is not saved for the store or for all stores).</summary>
    Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TSettings : ISettings, new();

    /// <summary>Saves the localized value of a setting saved for all stores (an empty value deletes it).</summary>
    Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, string value) where TSettings : ISettings, new();
}
