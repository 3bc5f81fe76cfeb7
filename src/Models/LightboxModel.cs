/*
 * Holds the data a view needs to open a payment lightbox or payment page for one transaction, tied
 * either to a placed order or to the cart.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Models
{
    public record LightboxModel : BaseNopModel
    {
        public int OrderId { get; set; }

        public string CustomOrderNumber { get; set; }

        public string Reference { get; set; }

        public long TransactionId { get; set; }

        public string JavaScriptUrl { get; set; }

        public string PaymentPageUrl { get; set; }

        public string OrderDetailsUrl { get; set; }

        public string BackUrl { get; set; }

        public string BackText { get; set; }

        public bool AutoStart { get; set; }

        public bool IsCartMode
        {
            get
            {
                // Any order id of zero or below means cart mode; an unset id defaults to 0, which
                // selects it.
                return OrderId <= 0;
            }
        }
    }
}
