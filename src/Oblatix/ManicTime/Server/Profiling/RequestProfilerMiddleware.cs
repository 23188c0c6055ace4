using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Profiling;

public class RequestProfilerMiddleware
{
    private readonly RequestDelegate _next;

    public RequestProfilerMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        using (Profiler.Task("Request " + context.Request.Method))
            await _next(context);
    }
}

public class ActionProfilerFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        using (Profiler.Task("Action " + context.ActionDescriptor.DisplayName))
            await next();
    }
}
