// Stand-in for nopCommerce: Nop.Web.Framework.Controllers.FormValueRequiredAttribute
// (action constraint: the action is chosen only for a POST whose form has a field with one of the names, e.g. the pressed submit button).
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

public partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    private readonly string[] _submitButtonNames;

    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        _submitButtonNames = submitButtonNames;
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        return _submitButtonNames.Any(name =>
            request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
    }
}
