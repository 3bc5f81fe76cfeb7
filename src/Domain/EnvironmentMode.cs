/*
 * Selects the test or production environment, or defers to configuration.
 */
namespace MelveVo.Plugin.Payments.PostFinanceCheckout.Domain
{
    public enum EnvironmentMode
    {
        UseConfiguration = 0,
        ForceTest = 1,
        ForceProduction = 2
    }
}
