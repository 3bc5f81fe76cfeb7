// Stand-in for nopCommerce: Nop.Web.Areas.Admin.Controllers.OrderController (order list and order page; capture, refund,
// partial refund and void go through IOrderProcessingService, which calls the payment method; errors are shown on the page).
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Areas.Admin.Controllers;

public partial class OrderController : BaseAdminController
{
    private readonly HostModelFactory _hostModelFactory;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IRepository<Order> _orderRepository;

    public OrderController(HostModelFactory hostModelFactory,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IRepository<Order> orderRepository)
    {
        _hostModelFactory = hostModelFactory;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _orderRepository = orderRepository;
    }

    public virtual IActionResult Index()
    {
        return RedirectToAction(nameof(List));
    }

    public virtual async Task<IActionResult> List()
    {
        var orders = await _orderRepository.GetAllAsync(query => query.Where(order => !order.Deleted).OrderByDescending(order => order.Id));
        var model = new List<Nop.Web.Models.Host.OrderModel>();
        foreach (var order in orders)
            model.Add(new Nop.Web.Models.Host.OrderModel { Order = order, OrderTotal = await _hostModelFactory.FormatOrderAmountAsync(order.OrderTotal, order) });

        return View("~/Views/Admin/Order/List.cshtml", model);
    }

    public virtual async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        return View("~/Views/Admin/Order/Edit.cshtml", await _hostModelFactory.PrepareOrderModelAsync(order, true));
    }

    protected virtual async Task<IActionResult> ShowResultAsync(Order order, IList<string> errors)
    {
        var model = await _hostModelFactory.PrepareOrderModelAsync(order, true);
        foreach (var error in errors)
            model.Errors.Add(error);

        return View("~/Views/Admin/Order/Edit.cshtml", model);
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("captureorder")]
    public virtual async Task<IActionResult> CaptureOrder(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        return await ShowResultAsync(order, await _orderProcessingService.CaptureAsync(order));
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("refundorder")]
    public virtual async Task<IActionResult> RefundOrder(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        return await ShowResultAsync(order, await _orderProcessingService.RefundAsync(order));
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("partialrefundorder")]
    public virtual async Task<IActionResult> PartiallyRefundOrder(int id, decimal amountToRefund)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        if (!ModelState.IsValid || amountToRefund <= decimal.Zero)
            return await ShowResultAsync(order, new List<string> { "Enter an amount to refund greater than zero." });

        return await ShowResultAsync(order, await _orderProcessingService.PartiallyRefundAsync(order, amountToRefund));
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("voidorder")]
    public virtual async Task<IActionResult> VoidOrder(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        return await ShowResultAsync(order, await _orderProcessingService.VoidAsync(order));
    }
}
