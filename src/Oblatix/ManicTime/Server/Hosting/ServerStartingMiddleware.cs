using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Hosting;

/// <summary>
/// Answers 503 with a retry hint until the startup services have started.
/// </summary>
public class ServerStartingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly StartupServicesStateAccessor _stateAccessor;

    public ServerStartingMiddleware(RequestDelegate next, StartupServicesStateAccessor stateAccessor)
    {
        _next = next;
        _stateAccessor = stateAccessor;
    }

    public async Task Invoke(HttpContext context)
    {
        if (_stateAccessor.State == StartupServicesState.Started)
        {
            await _next(context);
            return;
        }

        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        // Every request gets this answer until the state is Started; clients are told to retry in
        // 5 seconds.
        context.Response.Headers.RetryAfter = "5";
        context.Response.ContentType = "text/plain";
        await context.Response.WriteAsync("Server is starting.");
    }
}
