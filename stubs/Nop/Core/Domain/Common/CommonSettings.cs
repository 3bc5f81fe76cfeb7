// Stand-in for nopCommerce: Nop.Core.Domain.Common.CommonSettings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

public partial class CommonSettings : ISettings
{
    /// <summary>
    /// This stub presets true, unlike nopCommerce's class.
    /// </summary>
    public bool PopupForTermsOfServiceLinks { get; set; } = true;
}
