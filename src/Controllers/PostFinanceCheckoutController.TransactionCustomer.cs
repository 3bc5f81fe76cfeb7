/*
 * Chooses the customer a transaction should be processed for, starting from its customer GUID: the
 * current customer when the GUIDs match, otherwise the customer found by that GUID with the flag
 * set to true, otherwise the current customer again with the flag false.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PostFinanceCheckout.Domain.Api;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Controllers;
public partial class PostFinanceCheckoutController : BasePaymentController
{
    // ── Customer resolution ────────────────────────────────────────────

    async Task<(Customer Customer, bool DifferentCustomer)> GetTransactionCustomerAsync(Guid customerGuid)
    {
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();

        // Transaction belongs to the already-logged-in customer
        if (currentCustomer != null && currentCustomer.CustomerGuid == customerGuid)
            return (currentCustomer, false);

        // Look up the transaction's customer by its public GUID
        var orderCustomer = await _customerService.GetCustomerByGuidAsync(customerGuid);

        // An unknown GUID is not an error: the caller still gets whatever the work context
        // returned as the current customer.
        if (orderCustomer == null)
            return (currentCustomer, false);

        if (_showDebugInfo)
            await LogAsync($"PostFinance Checkout PayOrder: customer #{currentCustomer?.Id} signed out, customer #{orderCustomer.Id} signed in");

        return (orderCustomer, true);
    }
}
