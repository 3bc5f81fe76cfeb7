/*
 * Fills one language's entry of the admin configuration model with the redirection tip text saved
 * as a localized setting for that language.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Models;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers
{
    public partial class PostFinanceCheckoutSettingsController : BaseAdminController
    {
        private async Task PrepareLocalesAsync(PostFinanceCheckoutSettings settings, ConfigurationModel.ConfigurationLocalizedModel locale, int languageId)
        {
            // Store 0 is passed, and the two false flags turn off falling back to the default
            // value and the two-published-languages check.
            locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(settings, setting => setting.RedirectionTip, languageId, 0, false, false);
        }
    }
}
