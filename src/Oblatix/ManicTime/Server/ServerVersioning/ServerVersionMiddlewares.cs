using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ServerVersioning;

/// <summary>
/// Tells every response which server version answered.
/// </summary>
public class AddServerVersionMiddleware
{
    public const string HeaderName = "ManicTime-Server-Version";

    private readonly RequestDelegate _next;

    public AddServerVersionMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context)
    {
        context.Response.OnStarting(() =>
        {
            context.Response.Headers[HeaderName] = SystemInfo.Current.ApplicationVersionString;
            return Task.CompletedTask;
        });
        return _next(context);
    }
}

/// <summary>
/// Refuses with 400 a client that needs a newer server than this one.
/// </summary>
public class MinServerVersionCheckMiddleware
{
    public const string HeaderName = "ManicTime-Min-Server-Version";

    private readonly RequestDelegate _next;

    public MinServerVersionCheckMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        if (Version.TryParse(context.Request.Headers[HeaderName], out var minVersion)
            && Version.Parse(SystemInfo.Current.ApplicationVersionString) < minVersion)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsync($"Server version {SystemInfo.Current.ApplicationVersionString} is older than the required {minVersion}.");
            return;
        }

        await _next(context);
    }
}
