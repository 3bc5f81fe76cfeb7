// Stand-in for nopCommerce: Nop.Web.Framework.Models.ILocalizedModel / ILocalizedLocaleModel (models with per-language values).
namespace Nop.Web.Framework.Models;

public partial interface ILocalizedModel
{
}

public partial interface ILocalizedModel<TLocalizedModel> : ILocalizedModel
{
}

public partial interface ILocalizedLocaleModel
{
}
