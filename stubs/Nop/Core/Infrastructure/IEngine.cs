// Stand-in for nopCommerce: Nop.Core.Infrastructure.IEngine (service resolution used through EngineContext.Current).
namespace Nop.Core.Infrastructure;

public partial interface IEngine
{
    /// <summary>Resolves a service (null when it is not registered).</summary>
    T Resolve<T>() where T : class;

    /// <summary>Resolves a service (null when it is not registered).</summary>
    object Resolve(Type type);
}
