// Stand-in for nopCommerce: Nop.Services.Orders.IShoppingCartService (carts, kept in memory).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

public partial interface IShoppingCartService
{
    /// <summary>The customer's cart items (of the type, in the store when storeId > 0).</summary>
    Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null,
        int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);

    /// <summary>Adds the product to the cart (or raises the quantity of the same line); returns the warnings that prevented it.</summary>
    Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId,
        string attributesXml = null, decimal customerEnteredPrice = decimal.Zero, DateTime? rentalStartDate = null,
        DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true);

    Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem);

    /// <summary>Unit price of the line: the customer-entered price when set, else the product price (primary store currency).</summary>
    Task<decimal> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem);

    /// <summary>Line total = unit price × quantity (the stand-in applies no discounts).</summary>
    Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
        ShoppingCartItem shoppingCartItem, bool includeDiscounts);

    Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);

    Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);

    Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml,
        bool validateCheckoutAttributes);

    Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
        int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
        int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true,
        bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true,
        bool getRentalWarnings = true);
}
