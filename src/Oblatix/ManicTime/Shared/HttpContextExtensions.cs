using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Routing;

namespace Oblatix.ManicTime.Shared;

public static class HttpContextExtensions
{
    /// <summary>
    /// Sends an MVC result from outside MVC, such as from a middleware.
    /// </summary>
    public static Task WriteResultAsync(this HttpContext context, IActionResult result)
        => result.ExecuteResultAsync(new ActionContext(context, context.GetRouteData(), new ActionDescriptor()));
}
