// Stand-in for nopCommerce: Nop.Services.Security.PermissionService (grants per customer instead of roles, kept in memory).
using System.Collections.Concurrent;
using Nop.Core;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Security;

public partial class PermissionService : IPermissionService
{
    private readonly PermissionGrants _grants;
    private readonly IWorkContext _workContext;

    public PermissionService(PermissionGrants grants, IWorkContext workContext)
    {
        _grants = grants;
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        return await AuthorizeAsync(permissionSystemName, await _workContext.GetCurrentCustomerAsync());
    }

    public virtual Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
    {
        if (string.IsNullOrEmpty(permissionSystemName) || customer == null)
            return Task.FromResult(false);

        // Answers only from the grant pairs; nopCommerce checks the customer's roles, so role
        // membership has no effect on this result.
        return Task.FromResult(_grants.Granted.ContainsKey((permissionSystemName, customer.Id)));
    }

    public virtual Task InsertPermissionGrantAsync(string permissionSystemName, Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        _grants.Granted[(permissionSystemName, customer.Id)] = true;

        return Task.CompletedTask;
    }
}

/// <summary>Granted (permission, customer id) pairs; one instance per application.</summary>
public partial class PermissionGrants
{
    public ConcurrentDictionary<(string Permission, int CustomerId), bool> Granted { get; } = new();
}
