// Stand-in for nopCommerce: Nop.Core.Domain.Payments.PaymentSettings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Payments;

public partial class PaymentSettings : ISettings
{
    /// <summary>System names of the active payment methods.</summary>
    public List<string> ActivePaymentMethodSystemNames { get; set; } = new();

    public bool SkipPaymentInfoStepForRedirectionPaymentMethods { get; set; }
}
