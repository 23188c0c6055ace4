using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Logs an exception that no later step handled, then lets it go on.
/// </summary>
public class RequestExceptionLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<RequestExceptionLoggingMiddleware> _logger;

    public RequestExceptionLoggingMiddleware(RequestDelegate next, ILogger<RequestExceptionLoggingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Request {method} {path} failed", context.Request.Method, context.Request.Path);
            // A bare throw keeps the stack trace, and the outer handlers still produce the
            // response. Logging here does not handle the error.
            throw;
        }
    }
}
