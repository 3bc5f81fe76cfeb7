// Stand-in for nopCommerce: the host's pipeline set-up for the stand-in (Nop.Web.Framework.Infrastructure.Extensions).
using Microsoft.AspNetCore.Builder;
using Nop.Core.Infrastructure;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static partial class ApplicationBuilderExtensions
{
    /// <summary>Hands the application's service provider to EngineContext (call once the application is built).</summary>
    public static void UseNopStandIn(this IApplicationBuilder application)
    {
        EngineContext.Initialize(application.ApplicationServices);
    }
}
