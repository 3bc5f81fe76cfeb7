/*
 * Carries a list of warnings plus a return link and its caption for an error view.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Models
{
    public record ErrorMessageModel : BaseNopModel
    {
        public ErrorMessageModel()
        {
            // Starts with an empty list so warnings can be added without a null check.
            Warnings = new List<string>();
        }

        public IList<string> Warnings { get; set; }

        public string ReturnUrl { get; set; }

        public string ReturnText { get; set; }
    }
}
