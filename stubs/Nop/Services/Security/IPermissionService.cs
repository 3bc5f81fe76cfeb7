// Stand-in for nopCommerce: Nop.Services.Security.IPermissionService (permission checks; grants kept in memory).
using Nop.Core.Domain.Customers;

namespace Nop.Services.Security;

public partial interface IPermissionService
{
    /// <summary>Whether the current customer has the permission.</summary>
    Task<bool> AuthorizeAsync(string permissionSystemName);

    /// <summary>Grants the permission to the customer (the stand-in's replacement for role mappings).</summary>
    Task InsertPermissionGrantAsync(string permissionSystemName, Customer customer);
}
