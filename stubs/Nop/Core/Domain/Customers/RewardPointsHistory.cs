// Stand-in for nopCommerce: Nop.Core.Domain.Customers.RewardPointsHistory (reward points entry).
namespace Nop.Core.Domain.Customers;

public partial class RewardPointsHistory : BaseEntity
{
    public decimal UsedAmount { get; set; }
}
