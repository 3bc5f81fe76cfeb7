/*
 * Holds an order-creation outcome: its status, the order and any warnings.
 */
using System.Collections.Generic;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain;

public class PostFinanceCreateOrderResult
{
    public PostFinanceCreateOrderResult()
    {
        Warnings = new List<string>();
    }

    public PostFinanceCreateOrderStatus Status { get; set; }
    public Order Order { get; set; }
    public IList<string> Warnings { get; set; }

    /// <summary>
    /// True only when an order is set and the status is Created or Existing; any other status
    /// yields false.
    /// </summary>
    public bool HasOrder => Order != null && (Status == PostFinanceCreateOrderStatus.Created || Status == PostFinanceCreateOrderStatus.Existing);
}
