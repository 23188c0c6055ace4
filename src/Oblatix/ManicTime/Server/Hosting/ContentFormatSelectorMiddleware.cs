using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Controllers.Api;

namespace Oblatix.ManicTime.Server.Hosting;

/// <summary>
/// An API request that names no format it accepts gets JSON.
/// </summary>
public class ContentFormatSelectorMiddleware
{
    private readonly RequestDelegate _next;

    public ContentFormatSelectorMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context)
    {
        if (ApiHelper.IsApiRequest(context.Request) && string.IsNullOrEmpty(context.Request.Headers.Accept))
            context.Request.Headers.Accept = "application/json";

        return _next(context);
    }
}
