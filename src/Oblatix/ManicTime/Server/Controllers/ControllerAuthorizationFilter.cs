/*
 * An MVC authorization filter that checks the request's authorization token against a set of
 * operations chosen from the controller's full type name, and sets a Forbid result on the first
 * operation the token lacks. Controllers whose own route template is "privateapi" or starts with
 * "privateapi/" skip the check entirely. Public website controllers need nothing, Api controllers
 * need ApiAccess, all others need UiAccess, and Reports controllers need UiReportsAccess as well.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers
{
    public class ControllerAuthorizationFilter : IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // Actions that are not controller actions get no check at all and pass through.
            if (context.ActionDescriptor is not ControllerActionDescriptor controllerActionDescriptor)
                return;

            // Passing false ignores route attributes inherited from base classes, so only the
            // controller class's own attribute can exempt it.
            var routeAttribute = controllerActionDescriptor.ControllerTypeInfo.GetCustomAttribute<RouteAttribute>(false);
            if (routeAttribute != null)
            {
                var template = routeAttribute.Template;
                // The slash in the prefix keeps a template such as "privateapix" from matching,
                // while "privateapi/users" does.
                if (template == "privateapi" ||
                    template.StartsWith("privateapi/"))
                {
                    return;
                }
            }

            var tokenAccessor = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>();
            // A Reports controller yields UiAccess and then UiReportsAccess; if the token fails
            // UiAccess, the loop stops there and the second check never runs.
            foreach (var requiredOperation in GetRequiredOperations(controllerActionDescriptor.ControllerTypeInfo.FullName))
            {
                if (!tokenAccessor.Token.IsAuthorized(requiredOperation))
                {
                    context.Result = new ForbidResult();
                    break;
                }
            }
        }

        private IEnumerable<Operation> GetRequiredOperations(string controllerName)
        {
            // Prefix checks on the namespace also cover any nested namespaces below it.
            if (controllerName.StartsWith("Oblatix.ManicTime.Server.Controllers.WebSite.Public."))
            {
                yield break;
            }

            if (controllerName.StartsWith("Oblatix.ManicTime.Server.Controllers.Api."))
                yield return Operation.ApiAccess;
            else
                yield return Operation.UiAccess;

            if (controllerName.StartsWith("Oblatix.ManicTime.Server.Controllers.WebSite.Reports."))
                yield return Operation.UiReportsAccess;
        }
    }
}
