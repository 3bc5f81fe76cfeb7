// Stand-in for nopCommerce: Nop.Services.Payments.IPaymentPluginManager (installed payment methods; active ones per PaymentSettings).
using Nop.Core.Domain.Customers;

namespace Nop.Services.Payments;

public partial interface IPaymentPluginManager
{
    /// <summary>The installed payment method with the system name (null when none).</summary>
    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);

    /// <summary>The installed payment methods listed in PaymentSettings.ActivePaymentMethodSystemNames of the store.</summary>
    Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0);

    /// <summary>Whether the method is listed in PaymentSettings.ActivePaymentMethodSystemNames (current store).</summary>
    bool IsPluginActive(IPaymentMethod paymentMethod);
}
