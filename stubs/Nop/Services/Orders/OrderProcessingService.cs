// Stand-in for nopCommerce: Nop.Services.Orders.OrderProcessingService, over the in-memory services.
// PlaceOrderAsync: cart → totals → payment method's ProcessPaymentAsync → order, items and note saved with the payment
// result → cart emptied. The payment state changes (authorize, paid, capture, refund, partial refund, void and their
// offline forms) follow nopCommerce's rules and leave an order note; order status follows CheckOrderStatusAsync.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace Nop.Services.Orders;

public partial class OrderProcessingService : IOrderProcessingService
{
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILanguageService _languageService;
    private readonly ILogger _logger;
    private readonly IOrderService _orderService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IPaymentService _paymentService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IWebHelper _webHelper;
    private readonly IWorkContext _workContext;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;

    public OrderProcessingService(CurrencySettings currencySettings,
        IAddressService addressService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IOrderService orderService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IPaymentPluginManager paymentPluginManager,
        IPaymentService paymentService,
        IShoppingCartService shoppingCartService,
        IWebHelper webHelper,
        IWorkContext workContext,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _currencyService = currencyService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _logger = logger;
        _orderService = orderService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _paymentPluginManager = paymentPluginManager;
        _paymentService = paymentService;
        _shoppingCartService = shoppingCartService;
        _webHelper = webHelper;
        _workContext = workContext;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
    }

    #region Utilities

    protected virtual async Task AddOrderNoteAsync(Order order, string note)
    {
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>Sets the paid date once paid; Pending → Processing once authorized or paid; → Complete once paid and shipping is
    /// not needed or delivered; then saves the order.</summary>
    protected virtual async Task CheckOrderStatusAsync(Order order)
    {
        if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
            order.PaidDateUtc = DateTime.UtcNow;

        // In this stub only the payment status moves a Pending order to Processing; nopCommerce
        // also does so once the order is partially shipped, shipped or delivered.
        if (order.OrderStatus == OrderStatus.Pending
            && (order.PaymentStatus == PaymentStatus.Authorized || order.PaymentStatus == PaymentStatus.Paid))
        {
            order.OrderStatus = OrderStatus.Processing;
            await AddOrderNoteAsync(order, $"Order status has been changed to {OrderStatus.Processing}");
        }

        // A paid order that needs shipping completes here only when Delivered, unlike nopCommerce,
        // which also completes it on Shipped when OrderSettings.CompleteOrderWhenDelivered is off.
        if (order.OrderStatus != OrderStatus.Cancelled && order.OrderStatus != OrderStatus.Complete
            && order.PaymentStatus == PaymentStatus.Paid
            && (order.ShippingStatus == ShippingStatus.ShippingNotRequired || order.ShippingStatus == ShippingStatus.Delivered))
        {
            order.OrderStatus = OrderStatus.Complete;
            await AddOrderNoteAsync(order, $"Order status has been changed to {OrderStatus.Complete}");
        }

        await _orderService.UpdateOrderAsync(order);
    }

    protected virtual async Task<Address> CopyAddressAsync(Address address)
    {
        var copy = _addressService.CloneAddress(address);
        await _addressService.InsertAddressAsync(copy);

        return copy;
    }

    protected virtual async Task<Order> SaveOrderAsync(ProcessPaymentRequest request, ProcessPaymentResult processPaymentResult,
        Customer customer, IList<ShoppingCartItem> cart, decimal orderTotal)
    {
        var storeId = request.StoreId;
        var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer)
            ?? throw new NopException("Billing address is not provided");

        Address shippingAddress = null;
        ShippingOption shippingOption = null;
        if (requiresShipping)
        {
            // A pickup option leaves the order with no shipping address in this stub; nopCommerce
            // also records PickupInStore and a copy of the pickup point's address on the order.
            shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

            //picked up in store: no shipping address
            if (!(_shippingSettings.AllowPickupInStore && shippingOption?.IsPickupInStore == true))
                shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer)
                    ?? throw new NopException("Shipping address is not provided");
        }

        var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new NopException("Primary store currency cannot be loaded");
        var customerCurrency = await _currencyService.GetCurrencyByIdAsync(customer.CurrencyId ?? 0)
            ?? await _workContext.GetWorkingCurrencyAsync() ?? primaryStoreCurrency;
        var customerLanguage = await _languageService.GetLanguageByIdAsync(customer.LanguageId ?? 0)
            ?? await _workContext.GetWorkingLanguageAsync();

        var subTotals = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        var shipping = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        // This stub stores the fee as both the incl. and excl. tax amount; nopCommerce runs it
        // through the tax service for each.
        var paymentFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, request.PaymentMethodSystemName);

        // OrderDiscount is fixed at zero and no order tax or tax rates are set in this stub,
        // unlike nopCommerce, which takes the order discount from the cart total calculation and
        // records the tax.
        var order = new Order
        {
            OrderGuid = request.OrderGuid,
            StoreId = storeId,
            CustomerId = customer.Id,
            BillingAddressId = (await CopyAddressAsync(billingAddress)).Id,
            ShippingAddressId = shippingAddress == null ? null : (await CopyAddressAsync(shippingAddress)).Id,
            OrderStatus = OrderStatus.Pending,
            ShippingStatus = requiresShipping ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            PaymentStatus = processPaymentResult.NewPaymentStatus,
            PaymentMethodSystemName = request.PaymentMethodSystemName,
            CustomerCurrencyCode = customerCurrency.CurrencyCode,
            CurrencyRate = primaryStoreCurrency.Rate == decimal.Zero ? 1 : customerCurrency.Rate / primaryStoreCurrency.Rate,
            CustomerLanguageId = customerLanguage?.Id ?? 0,
            CustomerIp = _webHelper.GetCurrentIpAddress(),
            OrderSubtotalInclTax = subTotals.subTotalWithoutDiscountInclTax,
            OrderSubtotalExclTax = subTotals.subTotalWithoutDiscountExclTax,
            OrderSubTotalDiscountInclTax = subTotals.discountAmountInclTax,
            OrderSubTotalDiscountExclTax = subTotals.discountAmountExclTax,
            OrderShippingInclTax = shipping.shippingTotalInclTax ?? decimal.Zero,
            OrderShippingExclTax = shipping.shippingTotalExclTax ?? decimal.Zero,
            PaymentMethodAdditionalFeeInclTax = paymentFee,
            PaymentMethodAdditionalFeeExclTax = paymentFee,
            OrderDiscount = decimal.Zero,
            OrderTotal = orderTotal,
            RefundedAmount = decimal.Zero,
            AuthorizationTransactionId = processPaymentResult.AuthorizationTransactionId,
            AuthorizationTransactionCode = processPaymentResult.AuthorizationTransactionCode,
            AuthorizationTransactionResult = processPaymentResult.AuthorizationTransactionResult,
            CaptureTransactionId = processPaymentResult.CaptureTransactionId,
            CaptureTransactionResult = processPaymentResult.CaptureTransactionResult,
            ShippingMethod = shippingOption?.Name,
            CustomValuesXml = request.CustomValues?.SerializeToXml(),
            CreatedOnUtc = DateTime.UtcNow
        };

        await _orderService.InsertOrderAsync(order);
        // The custom number here is just the ID, unlike nopCommerce, which builds it through its
        // custom number formatter from the order number mask setting.
        order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
        await _orderService.UpdateOrderAsync(order);

        foreach (var item in cart)
        {
            // This stub writes the same untaxed unit and line prices into the incl. and excl. tax
            // fields and records no item discount or attributes; nopCommerce computes these
            // through its tax and pricing services.
            var unitPrice = await _shoppingCartService.GetUnitPriceAsync(item);
            var (lineTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);

            await _orderService.InsertOrderItemAsync(new OrderItem
            {
                OrderId = order.Id,
                ProductId = item.ProductId,
                Quantity = item.Quantity,
                UnitPriceInclTax = unitPrice,
                UnitPriceExclTax = unitPrice,
                PriceInclTax = lineTotal,
                PriceExclTax = lineTotal
            });
        }

        return order;
    }

    #endregion

    #region Methods

    public virtual async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
    {
        ArgumentNullException.ThrowIfNull(processPaymentRequest);

        var result = new PlaceOrderResult();
        try
        {
            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();

            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId)
                ?? throw new ArgumentException("Customer is not set");

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (!cart.Any())
                throw new NopException("Cart is empty");

            var warnings = await _shoppingCartService.GetShoppingCartWarningsAsync(cart,
                await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, processPaymentRequest.StoreId), true);
            if (warnings.Any())
                throw new NopException(string.Join(", ", warnings));

            if (!await ValidateMinOrderSubtotalAmountAsync(cart))
                throw new NopException($"Minimum order sub-total amount is {_orderSettings.MinOrderSubtotalAmount}");

            if (!await ValidateMinOrderTotalAmountAsync(cart))
                throw new NopException($"Minimum order total amount is {_orderSettings.MinOrderTotalAmount}");

            var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal
                ?? throw new NopException("Order total couldn't be calculated");
            processPaymentRequest.OrderTotal = orderTotal;

            if (orderTotal != decimal.Zero)
            {
                var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName, customer, processPaymentRequest.StoreId)
                    ?? throw new NopException("Payment method couldn't be loaded");
                if (!_paymentPluginManager.IsPluginActive(paymentMethod))
                    throw new NopException("Payment method is not active");
            }

            // This stub calls ProcessPaymentAsync even for a zero total; nopCommerce skips the
            // payment method then and sets the status to Paid, and sends recurring carts to
            // ProcessRecurringPaymentAsync instead.
            var processPaymentResult = await _paymentService.ProcessPaymentAsync(processPaymentRequest)
                ?? throw new NopException("processPaymentResult is not available");
            if (!processPaymentResult.Success)
            {
                foreach (var paymentError in processPaymentResult.Errors)
                    result.AddError($"Payment error: {paymentError}");

                return result;
            }

            var order = await SaveOrderAsync(processPaymentRequest, processPaymentResult, customer, cart, orderTotal);
            result.PlacedOrder = order;

            await AddOrderNoteAsync(order, "Order placed");

            // This stub only deletes the cart lines; nopCommerce also resets the customer's
            // checkout data, such as the selected shipping option, payment method and checkout
            // attributes, and sends the order placed notifications and event.
            foreach (var item in cart)
                await _shoppingCartService.DeleteShoppingCartItemAsync(item);

            await CheckOrderStatusAsync(order);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(exception.Message, exception);
            result.AddError(exception.Message);
        }

        return result;
    }

    public virtual async Task<bool> IsPaymentWorkflowRequiredAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null)
    {
        var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, useRewardPoints, false)).shoppingCartTotal;

        return !(total.HasValue && total.Value == decimal.Zero);
    }

    public virtual async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart)
    {
        if (!cart.Any() || _orderSettings.MinOrderSubtotalAmount <= decimal.Zero)
            return true;

        var subTotals = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        var subTotal = _orderSettings.MinOrderSubtotalAmountIncludingTax
            ? subTotals.subTotalWithoutDiscountInclTax
            : subTotals.subTotalWithoutDiscountExclTax;

        return subTotal >= _orderSettings.MinOrderSubtotalAmount;
    }

    public virtual async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
    {
        if (!cart.Any() || _orderSettings.MinOrderTotalAmount <= decimal.Zero)
            return true;

        var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;

        return !total.HasValue || total.Value >= _orderSettings.MinOrderTotalAmount;
    }

    public virtual bool CanMarkOrderAsAuthorized(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;
    }

    public virtual async Task MarkAsAuthorizedAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        order.PaymentStatus = PaymentStatus.Authorized;
        await AddOrderNoteAsync(order, "Order has been marked as authorized");
        await CheckOrderStatusAsync(order);
    }

    public virtual bool CanMarkOrderAsPaid(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus != PaymentStatus.Paid
            && order.PaymentStatus != PaymentStatus.Refunded
            && order.PaymentStatus != PaymentStatus.Voided;
    }

    public virtual async Task MarkOrderAsPaidAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!CanMarkOrderAsPaid(order))
            throw new NopException("You can't mark this order as paid");

        // Marking paid here only sets the status and a note; nopCommerce also publishes its order
        // paid event, sends the paid notifications and awards reward points.
        order.PaymentStatus = PaymentStatus.Paid;
        await AddOrderNoteAsync(order, "Order has been marked as paid");
        await CheckOrderStatusAsync(order);
    }

    public virtual async Task<bool> CanCaptureAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.OrderStatus == OrderStatus.Cancelled || order.OrderStatus == OrderStatus.Pending)
            return false;

        return order.PaymentStatus == PaymentStatus.Authorized
            && (await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName))?.SupportCapture == true;
    }

    public virtual async Task<IList<string>> CaptureAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!await CanCaptureAsync(order))
            throw new NopException("Cannot do capture for order.");

        CapturePaymentResult result = null;
        try
        {
            result = await _paymentService.CaptureAsync(new CapturePaymentRequest { Order = order });

            if (result.Success)
            {
                order.CaptureTransactionId = result.CaptureTransactionId;
                order.CaptureTransactionResult = result.CaptureTransactionResult;
                order.PaymentStatus = result.NewPaymentStatus;

                await AddOrderNoteAsync(order, "Order has been captured");
                await CheckOrderStatusAsync(order);
            }
        }
        catch (Exception exception)
        {
            result ??= new CapturePaymentResult();
            result.AddError($"Error: {exception.Message}. Full exception: {exception}");
        }

        if (!result.Success)
        {
            var error = string.Join(". ", result.Errors);
            await AddOrderNoteAsync(order, $"Unable to capture order. {error}");
            await _logger.ErrorAsync($"Error capturing order #{order.Id}. Error: {error}");
        }

        return result.Errors;
    }

    public virtual async Task<bool> CanRefundAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.OrderTotal == decimal.Zero || order.OrderStatus == OrderStatus.Cancelled)
            return false;

        return order.PaymentStatus == PaymentStatus.Paid
            && (await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName))?.SupportRefund == true;
    }

    public virtual async Task<IList<string>> RefundAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!await CanRefundAsync(order))
            throw new NopException("Cannot do refund for order.");

        return await RefundThroughPaymentMethodAsync(order, order.OrderTotal, false);
    }

    public virtual bool CanRefundOffline(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderTotal != decimal.Zero && order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus == PaymentStatus.Paid;
    }

    public virtual async Task RefundOfflineAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!CanRefundOffline(order))
            throw new NopException("You can't refund this order");

        var amountToRefund = order.OrderTotal;
        order.RefundedAmount += amountToRefund;
        order.PaymentStatus = PaymentStatus.Refunded;

        await AddOrderNoteAsync(order, $"Order has been marked as refunded. Amount = {amountToRefund.ToString(CultureInfo.InvariantCulture)}");
        await CheckOrderStatusAsync(order);
    }

    public virtual async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);

        return CanPartiallyRefundOffline(order, amountToRefund)
            && (await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName))?.SupportPartiallyRefund == true;
    }

    public virtual async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!await CanPartiallyRefundAsync(order, amountToRefund))
            throw new NopException("Cannot do partial refund for order.");

        return await RefundThroughPaymentMethodAsync(order, amountToRefund, true);
    }

    public virtual bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.OrderTotal == decimal.Zero || order.OrderStatus == OrderStatus.Cancelled)
            return false;

        var canBeRefunded = order.OrderTotal - order.RefundedAmount;
        if (canBeRefunded <= decimal.Zero || amountToRefund > canBeRefunded)
            return false;

        return order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded;
    }

    public virtual async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!CanPartiallyRefundOffline(order, amountToRefund))
            throw new NopException("You can't partially refund (offline) this order");

        order.RefundedAmount += amountToRefund;
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;

        await AddOrderNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund.ToString(CultureInfo.InvariantCulture)}");
        await CheckOrderStatusAsync(order);
    }

    public virtual async Task<bool> CanVoidAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.OrderTotal == decimal.Zero || order.OrderStatus == OrderStatus.Cancelled)
            return false;

        return order.PaymentStatus == PaymentStatus.Authorized
            && (await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName))?.SupportVoid == true;
    }

    public virtual async Task<IList<string>> VoidAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!await CanVoidAsync(order))
            throw new NopException("Cannot do void for order.");

        VoidPaymentResult result = null;
        try
        {
            result = await _paymentService.VoidAsync(new VoidPaymentRequest { Order = order });

            if (result.Success)
            {
                order.PaymentStatus = result.NewPaymentStatus;

                await AddOrderNoteAsync(order, "Order has been voided");
                await CheckOrderStatusAsync(order);
            }
        }
        catch (Exception exception)
        {
            result ??= new VoidPaymentResult();
            result.AddError($"Error: {exception.Message}. Full exception: {exception}");
        }

        if (!result.Success)
        {
            var error = string.Join(". ", result.Errors);
            await AddOrderNoteAsync(order, $"Unable to voiding order. {error}");
            await _logger.ErrorAsync($"Error voiding order #{order.Id}. Error: {error}");
        }

        return result.Errors;
    }

    public virtual bool CanVoidOffline(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        return order.OrderTotal != decimal.Zero && order.OrderStatus != OrderStatus.Cancelled
            && order.PaymentStatus == PaymentStatus.Authorized;
    }

    public virtual async Task VoidOfflineAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (!CanVoidOffline(order))
            throw new NopException("You can't void this order");

        order.PaymentStatus = PaymentStatus.Voided;

        await AddOrderNoteAsync(order, "Order has been marked as voided");
        await CheckOrderStatusAsync(order);
    }

    #endregion

    #region Refund

    protected virtual async Task<IList<string>> RefundThroughPaymentMethodAsync(Order order, decimal amountToRefund, bool isPartialRefund)
    {
        RefundPaymentResult result = null;
        try
        {
            result = await _paymentService.RefundAsync(new RefundPaymentRequest
            {
                Order = order,
                AmountToRefund = amountToRefund,
                IsPartialRefund = isPartialRefund
            });

            if (result.Success)
            {
                order.RefundedAmount += amountToRefund;
                order.PaymentStatus = result.NewPaymentStatus;

                await AddOrderNoteAsync(order, isPartialRefund
                    ? $"Order has been partially refunded. Amount = {amountToRefund.ToString(CultureInfo.InvariantCulture)}"
                    : $"Order has been refunded. Amount = {amountToRefund.ToString(CultureInfo.InvariantCulture)}");
                await CheckOrderStatusAsync(order);
            }
        }
        catch (Exception exception)
        {
            result ??= new RefundPaymentResult();
            result.AddError($"Error: {exception.Message}. Full exception: {exception}");
        }

        if (!result.Success)
        {
            var error = string.Join(". ", result.Errors);
            await AddOrderNoteAsync(order, $"Unable to refund order. {error}");
            await _logger.ErrorAsync($"Error refunding order #{order.Id}. Error: {error}");
        }

        return result.Errors;
    }

    #endregion
}
