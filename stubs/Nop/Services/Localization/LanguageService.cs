// Stand-in for nopCommerce: Nop.Services.Localization.LanguageService (over the in-memory repository).
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Localization;

public partial class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;
    private readonly IStoreMappingService _storeMappingService;

    public LanguageService(IRepository<Language> languageRepository, IStoreMappingService storeMappingService)
    {
        _languageRepository = languageRepository;
        _storeMappingService = storeMappingService;
    }

    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        var languages = await _languageRepository.GetAllAsync(query => query
            .Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));

        if (storeId > 0)
        {
            var mapped = new List<Language>();
            foreach (var language in languages)
                if (await _storeMappingService.AuthorizeAsync(language, storeId))
                    mapped.Add(language);
            languages = mapped;
        }

        return languages;
    }

    public virtual async Task<Language> GetLanguageByIdAsync(int languageId)
    {
        return await _languageRepository.GetByIdAsync(languageId);
    }

    public virtual async Task InsertLanguageAsync(Language language)
    {
        await _languageRepository.InsertAsync(language);
    }
}
