// Stand-in for nopCommerce: Nop.Services.Orders.OrderService (over the in-memory repositories).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public partial class OrderService : IOrderService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;
    private readonly IRepository<Product> _productRepository;

    public OrderService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<Product> productRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _productRepository = productRepository;
    }

    public virtual async Task<Order> GetOrderByIdAsync(int orderId)
    {
        return await _orderRepository.GetByIdAsync(orderId);
    }

    public virtual Task<Order> GetOrderByGuidAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return Task.FromResult<Order>(null);

        return Task.FromResult(_orderRepository.Table.FirstOrDefault(order => order.OrderGuid == orderGuid));
    }

    public virtual async Task InsertOrderAsync(Order order)
    {
        await _orderRepository.InsertAsync(order);
    }

    public virtual async Task UpdateOrderAsync(Order order)
    {
        await _orderRepository.UpdateAsync(order);
    }

    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0)
    {
        var items = await _orderItemRepository.GetAllAsync(query => query.Where(item => item.OrderId == orderId).OrderBy(item => item.Id));
        // isNotReturnable and vendorId are ignored here, unlike nopCommerce, which also filters by
        // the product's NotReturnable flag and VendorId.
        if (!isShipEnabled.HasValue)
            return items;

        return items.Where(item => (_productRepository.Table.FirstOrDefault(product => product.Id == item.ProductId)?.IsShipEnabled ?? false)
            == isShipEnabled.Value).ToList();
    }

    public virtual async Task InsertOrderItemAsync(OrderItem orderItem)
    {
        await _orderItemRepository.InsertAsync(orderItem);
    }

    public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
    {
        return await _orderNoteRepository.GetAllAsync(query => query
            .Where(note => note.OrderId == orderId && (!displayToCustomer.HasValue || note.DisplayToCustomer == displayToCustomer.Value))
            .OrderBy(note => note.CreatedOnUtc).ThenBy(note => note.Id));
    }

    public virtual async Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        await _orderNoteRepository.InsertAsync(orderNote);
    }
}
