// Stand-in for nopCommerce: Nop.Core.Infrastructure.EngineContext and its engine.
// Services come from the current request's scope when there is an HttpContext, else from the root provider
// that the host hands over with EngineContext.Initialize(app.Services).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public static partial class EngineContext
{
    private static readonly NopEngine _engine = new();

    /// <summary>The engine that resolves services.</summary>
    public static IEngine Current => _engine;

    /// <summary>Root service provider, set by the host once the application is built.</summary>
    public static IServiceProvider ServiceProvider { get; private set; }

    /// <summary>HTTP context accessor; taken from the root provider by Initialize unless the host sets it.</summary>
    public static IHttpContextAccessor HttpContextAccessor { get; set; }

    /// <summary>Sets the root service provider (and the HTTP context accessor registered in it).</summary>
    public static void Initialize(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        HttpContextAccessor ??= serviceProvider?.GetService<IHttpContextAccessor>();
    }

    private sealed class NopEngine : IEngine
    {
        private static IServiceProvider GetServiceProvider()
        {
            return HttpContextAccessor?.HttpContext?.RequestServices ?? ServiceProvider
                ?? throw new InvalidOperationException("EngineContext is not initialized: call EngineContext.Initialize(app.Services).");
        }

        public T Resolve<T>() where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            return GetServiceProvider().GetService(type);
        }
    }
}
