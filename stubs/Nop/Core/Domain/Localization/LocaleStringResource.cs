// Stand-in for nopCommerce: Nop.Core.Domain.Localization.LocaleStringResource (resource string entity).
namespace Nop.Core.Domain.Localization;

public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}
