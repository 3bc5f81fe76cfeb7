// Stand-in for nopCommerce: Nop.Core.Domain.Localization.ILocalizedEntity (marks entities with localized properties).
namespace Nop.Core.Domain.Localization;

public partial interface ILocalizedEntity
{
}
