// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.ModelBinding.NopResourceDisplayNameAttribute
// (display name read from the locale resource with that key, in the working language).
using System.ComponentModel;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding;

public sealed partial class NopResourceDisplayNameAttribute : DisplayNameAttribute
{
    public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
    {
        ResourceKey = resourceKey;
    }

    public string ResourceKey { get; set; }

    public override string DisplayName
    {
        get
        {
            var language = EngineContext.Current.Resolve<IWorkContext>().GetWorkingLanguageAsync().GetAwaiter().GetResult();

            return EngineContext.Current.Resolve<ILocalizationService>()
                .GetResourceAsync(ResourceKey, language?.Id ?? 0, true, ResourceKey).GetAwaiter().GetResult();
        }
    }
}
