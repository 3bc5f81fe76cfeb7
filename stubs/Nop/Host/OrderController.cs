// Stand-in for nopCommerce: Nop.Web.Controllers.OrderController (the customer's order details page).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Orders;
using Nop.Web.Factories;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers;

public partial class OrderController : BaseController
{
    private readonly HostModelFactory _hostModelFactory;
    private readonly IOrderService _orderService;
    private readonly IWorkContext _workContext;

    public OrderController(HostModelFactory hostModelFactory, IOrderService orderService, IWorkContext workContext)
    {
        _hostModelFactory = hostModelFactory;
        _orderService = orderService;
        _workContext = workContext;
    }

    public virtual async Task<IActionResult> Details(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (order == null || order.Deleted || customer.Id != order.CustomerId)
            return Challenge();

        // HostModelFactory and a fixed view path build this page, where nopCommerce uses its order
        // model factory and the default Details view.
        return View("~/Views/Order/Details.cshtml", await _hostModelFactory.PrepareOrderModelAsync(order, false, true));
    }
}
