// Stand-in for nopCommerce: Nop.Core.Domain.Customers.Customer (customer entity).
namespace Nop.Core.Domain.Customers;

public partial class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? CurrencyId { get; set; }
    public int? LanguageId { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
