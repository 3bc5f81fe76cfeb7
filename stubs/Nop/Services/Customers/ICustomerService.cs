// Stand-in for nopCommerce: Nop.Services.Customers.ICustomerService (customers, kept in memory).
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);

    Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);

    /// <summary>Customers by identifier (deleted ones excluded).</summary>
    Task<IList<Customer>> GetAllCustomersAsync();

    Task InsertCustomerAsync(Customer customer);

    Task UpdateCustomerAsync(Customer customer);

    /// <summary>Whether the customer is a guest: no roles here, so one that has neither user name nor e-mail.</summary>
    Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);

    Task<Address> GetCustomerBillingAddressAsync(Customer customer);

    Task<Address> GetCustomerShippingAddressAsync(Customer customer);
}
