// Stand-in for nopCommerce: Nop.Services.Localization.ILanguageService (languages, kept in memory).
using Nop.Core.Domain.Localization;

namespace Nop.Services.Localization;

public partial interface ILanguageService
{
    /// <summary>Languages by display order: published ones unless showHidden; only those mapped to the store when storeId > 0.</summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);

    Task<Language> GetLanguageByIdAsync(int languageId);

    Task InsertLanguageAsync(Language language);
}
