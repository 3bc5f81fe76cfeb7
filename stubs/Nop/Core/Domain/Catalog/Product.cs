// Stand-in for nopCommerce: Nop.Core.Domain.Catalog.Product (product entity).
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

public partial class Product : BaseEntity, ILocalizedEntity, IStoreMappingSupported
{
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string Sku { get; set; }
    public decimal Price { get; set; }
    public bool IsShipEnabled { get; set; }
    public bool IsRecurring { get; set; }
    public bool IsRental { get; set; }
    /// <summary>
    /// This stub presets 1 and 10000, whereas nopCommerce's entity presets neither.
    /// </summary>
    public int OrderMinimumQuantity { get; set; } = 1;
    public int OrderMaximumQuantity { get; set; } = 10000;
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
}
