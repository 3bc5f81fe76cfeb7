// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.Filters.AuthorizeAdminAttribute
// (admin pages need the admin panel permission; otherwise the request is challenged).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

public sealed partial class AuthorizeAdminAttribute : TypeFilterAttribute
{
    public AuthorizeAdminAttribute() : base(typeof(AuthorizeAdminFilter))
    {
    }

    private class AuthorizeAdminFilter : IAsyncAuthorizationFilter
    {
        private readonly IPermissionService _permissionService;

        public AuthorizeAdminFilter(IPermissionService permissionService)
        {
            _permissionService = permissionService;
        }

        /// <summary>
        /// Unlike nopCommerce, this filter takes no ignore flag and does no database-installed
        /// check; only the admin panel permission decides.
        /// </summary>
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermission.Security.ACCESS_ADMIN_PANEL))
                context.Result = new ChallengeResult();
        }
    }
}
