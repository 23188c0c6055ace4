using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Client;

/// <summary>
/// Puts the client's device and environment into the logging scope of its request.
/// </summary>
public class ClientContextMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ClientContextMiddleware> _logger;

    public ClientContextMiddleware(RequestDelegate next, ILogger<ClientContextMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        // Missing headers give empty strings, not nulls. The scope covers every log written while
        // the rest of the pipeline runs.
        using (_logger.BeginScope(new Dictionary<string, object>
               {
                   ["DeviceName"] = context.Request.Headers["ManicTime-Env-DeviceSystemName"].ToString(),
                   ["EnvironmentId"] = context.Request.Headers["ManicTime-Env-EnvironmentId"].ToString(),
               }))
            await _next(context);
    }
}
