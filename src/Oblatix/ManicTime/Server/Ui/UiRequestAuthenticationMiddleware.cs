/*
 * Authenticates incoming UI requests before the rest of the pipeline runs, but only when the named
 * request type asks for it. Invoke reads the route values and resolves the request type through
 * the request type cache. It then checks the type's UiRequestAttribute and, unless the attribute
 * is missing or anonymous, authenticates against the default authorization policy. The request is
 * always passed on to the next middleware, and the authentication outcome is not checked here.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Ui
{
    public class UiRequestAuthenticationMiddleware
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var requestName = GetUiRequestName(context.GetRouteData());
            if(requestName != null)
            {
                await AuthenticateUiRequestAsync(context, requestName);
            }

            await _next.Invoke(context);
        }

        private static string GetUiRequestName(RouteData routeData)
        {
            // A UI request is only the Post action of the UiRequests controller with a string
            // requestName route value. Any other route, or no route data, yields null.
            if(routeData.Values["controller"] as string == "UiRequests" &&
               routeData.Values["action"] as string == "Post" &&
               routeData.Values["requestName"] is string requestName)
                return requestName;
            return null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestTypeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
            var requestType = requestTypeCache.GetType(requestName);
            var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(inherit: false);

            // An unknown request name gives a null type and so a null attribute. That skips
            // authentication the same way an anonymous request does.
            if(uiRequestAttribute == null || uiRequestAttribute.Access == UiRequestAccess.Anonymous)
            {
                return;
            }
            
            var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
            var policy = await policyProvider.GetDefaultPolicyAsync();
            var evaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
            await evaluator.AuthenticateAsync(policy, context);
        }
    }
}
