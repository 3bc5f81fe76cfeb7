// Stand-in for nopCommerce: Nop.Services.Payments.PaymentService.
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Nop.Services.Payments;

public partial class PaymentService : IPaymentService
{
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly ShoppingCartSettings _shoppingCartSettings;

    public PaymentService(IPaymentPluginManager paymentPluginManager, ShoppingCartSettings shoppingCartSettings)
    {
        _paymentPluginManager = paymentPluginManager;
        _shoppingCartSettings = shoppingCartSettings;
    }

    protected virtual async Task<IPaymentMethod> LoadPaymentMethodAsync(string systemName)
    {
        return await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName)
            ?? throw new NopException("Payment method couldn't be loaded");
    }

    public virtual async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        //nothing to pay: the order is paid at once
        if (processPaymentRequest.OrderTotal == decimal.Zero)
            return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };

        return await (await LoadPaymentMethodAsync(processPaymentRequest.PaymentMethodSystemName)).ProcessPaymentAsync(processPaymentRequest);
    }

    public virtual async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        //already paid or order total is zero
        if (postProcessPaymentRequest.Order.PaymentStatus == PaymentStatus.Paid)
            return;

        await (await LoadPaymentMethodAsync(postProcessPaymentRequest.Order.PaymentMethodSystemName)).PostProcessPaymentAsync(postProcessPaymentRequest);
    }

    public virtual async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
    {
        if (string.IsNullOrEmpty(paymentMethodSystemName))
            return decimal.Zero;

        var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
        if (paymentMethod == null)
            return decimal.Zero;

        var result = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
        if (result < decimal.Zero)
            result = decimal.Zero;

        // Math.Round with two places rounds a midpoint to even, so 2.345 gives 2.34. nopCommerce
        // rounds through its price calculation service instead.
        return _shoppingCartSettings.RoundPricesDuringCalculation ? Math.Round(result, 2) : result;
    }

    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await (await LoadPaymentMethodAsync(capturePaymentRequest.Order.PaymentMethodSystemName)).CaptureAsync(capturePaymentRequest);
    }

    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await (await LoadPaymentMethodAsync(refundPaymentRequest.Order.PaymentMethodSystemName)).RefundAsync(refundPaymentRequest);
    }

    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await (await LoadPaymentMethodAsync(voidPaymentRequest.Order.PaymentMethodSystemName)).VoidAsync(voidPaymentRequest);
    }
}
