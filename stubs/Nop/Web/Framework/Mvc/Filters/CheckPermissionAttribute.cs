// Stand-in for nopCommerce: Nop.Web.Framework.Mvc.Filters.CheckPermissionAttribute
// (the action needs the permission; otherwise 403).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

public sealed partial class CheckPermissionAttribute : TypeFilterAttribute
{
    public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
    {
        Arguments = new object[] { permissionSystemName };
    }

    private class CheckPermissionFilter : IAsyncAuthorizationFilter
    {
        private readonly string _permissionSystemName;
        private readonly IPermissionService _permissionService;

        public CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService)
        {
            _permissionSystemName = permissionSystemName;
            _permissionService = permissionService;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // A missing permission gives a bare 403 here; nopCommerce instead sends the browser to
            // its access-denied page.
            if (!await _permissionService.AuthorizeAsync(_permissionSystemName))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}
