// Stand-in for nopCommerce: Nop.Web.Framework.Components.NopViewComponent (base of view components).
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

public abstract partial class NopViewComponent : ViewComponent
{
    /// <summary>Renders the view with the model.</summary>
    protected virtual Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
    {
        return Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}
