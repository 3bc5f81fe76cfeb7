/*
 * Carries what the payment info view needs: a redirection tip, warnings, the order creation mode,
 * the payment start URL and terms of service settings; IsAfterPayment is derived from the mode.
 */
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Models
{
    public record PaymentInfoModel : BaseNopModel
    {
        public PaymentInfoModel()
        {
            // Starts with an empty list so warnings can be appended without a null check.
            Warnings = new List<string>();
        }
        public string RedirectionTip { get; set; }

        public IList<string> Warnings { get; set; }

        public CreateOrderMode CreateOrderMode { get; set; }

        public string StartPaymentUrl { get; set; }

        public bool ExternalCheckoutPlugin { get; set; }

        public bool TermsOfServiceRequired { get; set; }

        public bool TermsOfServicePopup { get; set; }

        public string TermsOfServiceUrl { get; set; }

        public string TermsOfServicePopupUrl { get; set; }

        public bool IsAfterPayment
        {
            get
            {
                // True only for AfterPayment; every other CreateOrderMode value gives false.
                return CreateOrderMode == CreateOrderMode.AfterPayment;
            }
        }
    }
}
