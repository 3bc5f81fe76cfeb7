// Stand-in for nopCommerce: Nop.Core.Domain.Orders.ShoppingCartType.
namespace Nop.Core.Domain.Orders;

public enum ShoppingCartType
{
    ShoppingCart = 1
}
