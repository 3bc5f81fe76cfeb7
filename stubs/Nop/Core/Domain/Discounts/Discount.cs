// Stand-in for nopCommerce: Nop.Core.Domain.Discounts.Discount (discount entity; the stand-in's order totals apply none,
// so it only types the applied-discount lists of their results). Written by the services stand-in.
namespace Nop.Core.Domain.Discounts;

public partial class Discount : BaseEntity
{
}
