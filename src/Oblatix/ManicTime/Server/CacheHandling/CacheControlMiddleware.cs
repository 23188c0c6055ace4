using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Controllers.Api;

namespace Oblatix.ManicTime.Server.CacheHandling;

/// <summary>
/// API answers that set no caching of their own are not cached.
/// </summary>
public class CacheControlMiddleware
{
    private readonly RequestDelegate _next;

    public CacheControlMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context)
    {
        if (ApiHelper.IsApiRequest(context.Request))
        {
            // The check runs as headers are about to be sent, so a Cache-Control set by any later
            // step wins. Only a missing or empty one is replaced.
            context.Response.OnStarting(() =>
            {
                if (string.IsNullOrEmpty(context.Response.Headers.CacheControl))
                    context.Response.Headers.CacheControl = "no-cache, no-store";
                return Task.CompletedTask;
            });
        }

        return _next(context);
    }
}
