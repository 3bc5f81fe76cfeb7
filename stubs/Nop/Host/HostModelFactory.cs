// Stand-in for nopCommerce: the model preparation of the minimal host pages (Nop.Web's ShoppingCartModelFactory and
// OrderModelFactory, reduced): amounts are kept in the primary store currency and shown in the working currency.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Web.Models.Host;

namespace Nop.Web.Factories;

public partial class HostModelFactory
{
    private readonly IAddressService _addressService;
    private readonly ICurrencyService _currencyService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IProductService _productService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IWorkContext _workContext;

    public HostModelFactory(IAddressService addressService,
        ICurrencyService currencyService,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IPriceFormatter priceFormatter,
        IProductService productService,
        IShoppingCartService shoppingCartService,
        IWorkContext workContext)
    {
        _addressService = addressService;
        _currencyService = currencyService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _priceFormatter = priceFormatter;
        _productService = productService;
        _shoppingCartService = shoppingCartService;
        _workContext = workContext;
    }

    /// <summary>Amount in the primary store currency, shown in the working currency.</summary>
    public virtual async Task<string> FormatAsync(decimal? amount)
    {
        if (!amount.HasValue)
            return string.Empty;

        var currency = await _workContext.GetWorkingCurrencyAsync();
        var converted = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount.Value, currency);

        return await _priceFormatter.FormatPriceAsync(converted, true, currency);
    }

    /// <summary>Amount in the order's currency (order amounts are in the primary currency, converted at the order's rate).</summary>
    public virtual async Task<string> FormatOrderAmountAsync(decimal amount, Order order)
    {
        var currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
        var converted = _currencyService.ConvertCurrency(amount, order.CurrencyRate);

        return currency == null
            ? $"{converted:N2} ({order.CustomerCurrencyCode})"
            : await _priceFormatter.FormatPriceAsync(converted, true, currency);
    }

    public virtual async Task<CartModel> PrepareCartModelAsync(IList<ShoppingCartItem> cart)
    {
        var model = new CartModel();
        foreach (var item in cart)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
            model.Lines.Add(new CartLineModel
            {
                ProductName = product?.Name,
                UnitPrice = await FormatAsync(await _shoppingCartService.GetUnitPriceAsync(item)),
                Quantity = item.Quantity,
                SubTotal = await FormatAsync(subTotal)
            });
        }

        if (!cart.Any())
            return model;

        var subTotals = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        // Subtotal and shipping are always shown excluding tax; nopCommerce picks including or
        // excluding tax by the customer's tax display type.
        model.SubTotal = await FormatAsync(subTotals.subTotalWithDiscountExclTax);
        var shipping = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        model.Shipping = await FormatAsync(shipping.shippingTotalExclTax);
        // The fee is found as the total minus the total without it; nopCommerce's totals model
        // asks the payment service for the fee and then applies tax.
        var totalWithoutFee = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false);
        var total = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (total.shoppingCartTotal.HasValue && totalWithoutFee.shoppingCartTotal.HasValue
            && total.shoppingCartTotal != totalWithoutFee.shoppingCartTotal)
            model.PaymentMethodAdditionalFee = await FormatAsync(total.shoppingCartTotal - totalWithoutFee.shoppingCartTotal);
        model.OrderTotal = await FormatAsync(total.shoppingCartTotal);

        return model;
    }

    public virtual async Task<OrderModel> PrepareOrderModelAsync(Order order, bool forAdmin, bool? displayToCustomer = null)
    {
        var model = new OrderModel
        {
            Order = order,
            OrderTotal = await FormatOrderAmountAsync(order.OrderTotal, order),
            RefundedAmount = await FormatOrderAmountAsync(order.RefundedAmount, order),
            BillingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId),
            Notes = (await _orderService.GetOrderNotesByOrderIdAsync(order.Id, displayToCustomer))
                .OrderByDescending(note => note.CreatedOnUtc).ThenByDescending(note => note.Id).ToList()
        };

        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // Order lines always use the excluding-tax prices; nopCommerce chooses by the order's
            // CustomerTaxDisplayType.
            model.Items.Add(new CartLineModel
            {
                ProductName = product?.Name,
                UnitPrice = await FormatOrderAmountAsync(item.UnitPriceExclTax, order),
                Quantity = item.Quantity,
                SubTotal = await FormatOrderAmountAsync(item.PriceExclTax, order)
            });
        }

        if (forAdmin)
        {
            model.CanCapture = await _orderProcessingService.CanCaptureAsync(order);
            model.CanRefund = await _orderProcessingService.CanRefundAsync(order);
            model.CanPartiallyRefund = await _orderProcessingService.CanPartiallyRefundAsync(order, decimal.Zero);
            model.CanVoid = await _orderProcessingService.CanVoidAsync(order);
        }

        return model;
    }
}

public static partial class HostServiceCollectionExtensions
{
    /// <summary>Registers what the minimal host pages use beside the stand-in services.</summary>
    public static IServiceCollection AddNopHostPages(this IServiceCollection services)
    {
        services.AddScoped<HostModelFactory>();

        return services;
    }
}
