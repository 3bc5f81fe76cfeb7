// Stand-in for nopCommerce: Nop.Core.Infrastructure.INopStartup (plugin startup: services and middleware).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public partial interface INopStartup
{
    /// <summary>Adds and configures services.</summary>
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>Configures the request pipeline.</summary>
    void Configure(IApplicationBuilder application);
}
