// Stand-in for nopCommerce: Nop.Core.Domain.Orders.ShoppingCartSettings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Orders;

public partial class ShoppingCartSettings : ISettings
{
    public bool RoundPricesDuringCalculation { get; set; }
}
