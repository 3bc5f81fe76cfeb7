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
        // All non-deleted orders are listed, newest first and unpaged; nopCommerce's order list is
        // a searchable, paged grid.
        var orders = await _orderRepository.GetAllAsync(query => query.Where(order => !order.Deleted).OrderByDescending(order => order.Id));
        var model = new List<Nop.Web.Models.Host.OrderModel>();
        foreach (var order in orders)
            model.Add(new Nop.Web.Models.Host.OrderModel { Order = order, OrderTotal = await _hostModelFactory.FormatOrderAmountAsync(order.OrderTotal, order) });

        return View("~/Views/Admin/Order/List.cshtml", model);
    }

    public virtual Task<IActionResult> Edit(int id)
    {
        return ProcessAsync(id, _ => Task.FromResult<IList<string>>(new List<string>()));
    }

    /// <summary>Loads the order, runs the payment action on it and shows the order page with the action's errors.</summary>
    protected virtual async Task<IActionResult> ProcessAsync(int id, Func<Order, Task<IList<string>>> action)
    {
        // No permission or vendor check comes before the order is loaded here; nopCommerce's order
        // actions require the manage-orders permission first.
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction(nameof(List));

        var errors = await action(order);
        var model = await _hostModelFactory.PrepareOrderModelAsync(order, true);
        foreach (var error in errors)
            model.Errors.Add(error);

        return View("~/Views/Admin/Order/Edit.cshtml", model);
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("captureorder")]
    public virtual Task<IActionResult> CaptureOrder(int id)
    {
        return ProcessAsync(id, _orderProcessingService.CaptureAsync);
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("refundorder")]
    public virtual Task<IActionResult> RefundOrder(int id)
    {
        return ProcessAsync(id, _orderProcessingService.RefundAsync);
    }

    /// <summary>
    /// Here the partial refund posts to Edit; nopCommerce runs it in a separate popup action.
    /// </summary>
    [HttpPost, ActionName("Edit")]
    [FormValueRequired("partialrefundorder")]
    public virtual Task<IActionResult> PartiallyRefundOrder(int id, decimal amountToRefund)
    {
        return ProcessAsync(id, order => !ModelState.IsValid || amountToRefund <= decimal.Zero
            ? Task.FromResult<IList<string>>(new List<string> { "Enter an amount to refund greater than zero." })
            : _orderProcessingService.PartiallyRefundAsync(order, amountToRefund));
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("voidorder")]
    public virtual Task<IActionResult> VoidOrder(int id)
    {
        return ProcessAsync(id, _orderProcessingService.VoidAsync);
    }
}
