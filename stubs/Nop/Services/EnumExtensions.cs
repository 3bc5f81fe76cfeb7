// Stand-in for nopCommerce: the enum ToSelectListAsync extension (namespace Nop.Services).
// Item text: the resource "Enums.<enum type full name>.<value>" in the working language, else the value's name split into words.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static partial class EnumExtensions
{
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An Enumeration type is required.", nameof(enumObj));

        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var languageId = (await EngineContext.Current.Resolve<IWorkContext>().GetWorkingLanguageAsync())?.Id ?? 0;

        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
        {
            var id = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(id) == true)
                continue;

            var name = useLocalization
                ? await localizationService.GetResourceAsync($"Enums.{typeof(TEnum)}.{value}", languageId, false, string.Empty, true)
                : string.Empty;
            if (string.IsNullOrEmpty(name))
                name = Regex.Replace(value.ToString() ?? string.Empty, "(?<=[a-z0-9])([A-Z])", " $1");

            items.Add(new SelectListItem { Value = id.ToString(), Text = name });
        }

        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
