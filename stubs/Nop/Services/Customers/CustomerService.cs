// Stand-in for nopCommerce: Nop.Services.Customers.CustomerService (over the in-memory repositories).
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public partial class CustomerService : ICustomerService
{
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<Customer> _customerRepository;

    public CustomerService(IRepository<Address> addressRepository, IRepository<Customer> customerRepository)
    {
        _addressRepository = addressRepository;
        _customerRepository = customerRepository;
    }

    public virtual async Task<Customer> GetCustomerByIdAsync(int customerId)
    {
        return await _customerRepository.GetByIdAsync(customerId);
    }

    public virtual Task<Customer> GetCustomerByGuidAsync(Guid customerGuid)
    {
        if (customerGuid == Guid.Empty)
            return Task.FromResult<Customer>(null);

        return Task.FromResult(_customerRepository.Table.FirstOrDefault(customer => customer.CustomerGuid == customerGuid));
    }

    public virtual async Task<IList<Customer>> GetAllCustomersAsync()
    {
        return await _customerRepository.GetAllAsync(query => query.Where(customer => !customer.Deleted).OrderBy(customer => customer.Id));
    }

    public virtual async Task InsertCustomerAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        // Fills an empty CustomerGuid and a default CreatedOnUtc before inserting, which
        // nopCommerce's InsertCustomerAsync does not do.
        if (customer.CustomerGuid == Guid.Empty)
            customer.CustomerGuid = Guid.NewGuid();
        if (customer.CreatedOnUtc == default)
            customer.CreatedOnUtc = DateTime.UtcNow;

        await _customerRepository.InsertAsync(customer);
    }

    public virtual async Task UpdateCustomerAsync(Customer customer)
    {
        await _customerRepository.UpdateAsync(customer);
    }

    public virtual Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true)
    {
        ArgumentNullException.ThrowIfNull(customer);

        // Decides guest status only by an empty user name and e-mail and ignores
        // onlyActiveCustomerRoles, unlike nopCommerce, which checks whether the customer is in the
        // Guests customer role.
        return Task.FromResult(string.IsNullOrEmpty(customer.Username) && string.IsNullOrEmpty(customer.Email));
    }

    public virtual async Task<Address> GetCustomerBillingAddressAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return customer.BillingAddressId is int id ? await _addressRepository.GetByIdAsync(id) : null;
    }

    public virtual async Task<Address> GetCustomerShippingAddressAsync(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        return customer.ShippingAddressId is int id ? await _addressRepository.GetByIdAsync(id) : null;
    }
}
