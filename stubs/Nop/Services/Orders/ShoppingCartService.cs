// Stand-in for nopCommerce: Nop.Services.Orders.ShoppingCartService (over the in-memory repositories).
// Checks kept: deleted, unpublished or other-store products, order quantity limits, rental dates, standard and recurring
// products mixed. There are no product attributes, gift card products, required products or stock tracking here.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Services.Orders;

public partial class ShoppingCartService : IShoppingCartService
{
    private readonly ILocalizationService _localizationService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ShoppingCartItem> _sciRepository;
    private readonly IStoreMappingService _storeMappingService;

    public ShoppingCartService(ILocalizationService localizationService,
        IRepository<Product> productRepository,
        IRepository<ShoppingCartItem> sciRepository,
        IStoreMappingService storeMappingService)
    {
        _localizationService = localizationService;
        _productRepository = productRepository;
        _sciRepository = sciRepository;
        _storeMappingService = storeMappingService;
    }

    protected virtual async Task<IList<Product>> GetProductsAsync(IList<ShoppingCartItem> shoppingCart)
    {
        var products = new List<Product>();
        foreach (var item in shoppingCart)
            if (await _productRepository.GetByIdAsync(item.ProductId) is Product product)
                products.Add(product);

        return products;
    }

    public virtual async Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null,
        int storeId = 0, int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return await _sciRepository.GetAllAsync(query => query
            .Where(item => item.CustomerId == customer.Id)
            .Where(item => !shoppingCartType.HasValue || item.ShoppingCartTypeId == (int)shoppingCartType.Value)
            .Where(item => storeId == 0 || item.StoreId == storeId)
            .Where(item => !productId.HasValue || item.ProductId == productId.Value)
            .Where(item => !createdFromUtc.HasValue || item.CreatedOnUtc >= createdFromUtc.Value)
            .Where(item => !createdToUtc.HasValue || item.CreatedOnUtc <= createdToUtc.Value)
            .OrderBy(item => item.Id));
    }

    public virtual async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId,
        string attributesXml = null, decimal customerEnteredPrice = decimal.Zero, DateTime? rentalStartDate = null,
        DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(product);

        // The item match compares AttributesXml as exact strings, unlike nopCommerce, which parses
        // and compares the attributes. There is also no check on the maximum number of cart or
        // wishlist items.
        var item = (await GetShoppingCartAsync(customer, shoppingCartType, storeId, product.Id))
            .FirstOrDefault(cartItem => (cartItem.AttributesXml ?? string.Empty) == (attributesXml ?? string.Empty)
                && cartItem.CustomerEnteredPrice == customerEnteredPrice
                && cartItem.RentalStartDateUtc == rentalStartDate && cartItem.RentalEndDateUtc == rentalEndDate);

        var newQuantity = (item?.Quantity ?? 0) + quantity;
        var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, attributesXml,
            customerEnteredPrice, rentalStartDate, rentalEndDate, newQuantity, addRequiredProducts, item?.Id ?? 0);
        if (warnings.Any())
            return warnings;

        var now = DateTime.UtcNow;
        if (item != null)
        {
            // UpdatedOnUtc is set neither here nor on insert, unlike nopCommerce, which stamps it
            // with the current time.
            item.Quantity = newQuantity;
            await _sciRepository.UpdateAsync(item);

            return warnings;
        }

        await _sciRepository.InsertAsync(new ShoppingCartItem
        {
            ShoppingCartType = shoppingCartType,
            StoreId = storeId,
            CustomerId = customer.Id,
            ProductId = product.Id,
            AttributesXml = attributesXml,
            CustomerEnteredPrice = customerEnteredPrice,
            Quantity = quantity,
            RentalStartDateUtc = rentalStartDate,
            RentalEndDateUtc = rentalEndDate,
            CreatedOnUtc = now
        });

        return warnings;
    }

    public virtual async Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem)
    {
        ArgumentNullException.ThrowIfNull(shoppingCartItem);

        await _sciRepository.DeleteAsync(shoppingCartItem);
    }

    public virtual async Task<decimal> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem)
    {
        ArgumentNullException.ThrowIfNull(shoppingCartItem);

        // Any positive entered price is used whatever the product's CustomerEntersPrice flag says.
        // Otherwise the product's plain Price is returned, with no attribute adjustments,
        // discounts or rental periods as in nopCommerce's final price.
        if (shoppingCartItem.CustomerEnteredPrice > decimal.Zero)
            return shoppingCartItem.CustomerEnteredPrice;

        return (await _productRepository.GetByIdAsync(shoppingCartItem.ProductId))?.Price ?? decimal.Zero;
    }

    public virtual async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
        ShoppingCartItem shoppingCartItem, bool includeDiscounts)
    {
        // includeDiscounts is ignored and the discount amount is always zero, unlike nopCommerce,
        // which applies discounts when asked.
        return (await GetUnitPriceAsync(shoppingCartItem) * shoppingCartItem.Quantity, decimal.Zero, new List<Discount>(), null);
    }

    public virtual async Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
    {
        return (await GetProductsAsync(shoppingCart)).Any(product => product.IsRecurring);
    }

    public virtual async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
    {
        return (await GetProductsAsync(shoppingCart)).Any(product => product.IsShipEnabled);
    }

    public virtual async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml,
        bool validateCheckoutAttributes)
    {
        // checkoutAttributesXml and validateCheckoutAttributes are ignored, so only the recurring
        // mix is checked, unlike nopCommerce, which also validates checkout attributes.
        var warnings = new List<string>();
        var products = await GetProductsAsync(shoppingCart);

        if (products.Any(product => product.IsRecurring) && products.Any(product => !product.IsRecurring))
            warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.CannotMixStandardAndAutoshipProducts"));

        return warnings;
    }

    public virtual async Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
        int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
        int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true,
        bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true,
        bool getRentalWarnings = true)
    {
        ArgumentNullException.ThrowIfNull(product);

        // customer, shoppingCartType, attributesXml, customerEnteredPrice, addRequiredProducts,
        // shoppingCartItemId and the attribute, gift card and required-product flags never change
        // the result in this stub.
        var warnings = new List<string>();

        if (getStandardWarnings)
        {
            if (product.Deleted)
            {
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.ProductDeleted"));
                return warnings;
            }

            if (!product.Published || !await _storeMappingService.AuthorizeAsync(product, storeId))
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.ProductUnpublished"));

            if (quantity <= 0)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.QuantityShouldBePositive"));

            if (quantity < product.OrderMinimumQuantity)
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("ShoppingCart.MinimumQuantity"), product.OrderMinimumQuantity));

            if (quantity > product.OrderMaximumQuantity)
                warnings.Add(string.Format(await _localizationService.GetResourceAsync("ShoppingCart.MaximumQuantity"), product.OrderMaximumQuantity));
        }

        if (getRentalWarnings && product.IsRental)
        {
            if (!rentalStartDate.HasValue)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.Rental.EnterStartDate"));
            else if (!rentalEndDate.HasValue)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.Rental.EnterEndDate"));
            else if (rentalStartDate.Value.CompareTo(rentalEndDate.Value) > 0)
                warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.Rental.StartDateLessEndDate"));
        }

        return warnings;
    }
}
