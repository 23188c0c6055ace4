using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>
/// Answers 429 to a request past the settings' number of concurrent requests (0: no limit).
/// </summary>
public class RequestThrottlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly SemaphoreSlim _semaphore;

    public RequestThrottlingMiddleware(RequestDelegate next, IGlobalAppSettingsSnapshot settings)
    {
        _next = next;
        var maxConcurrentRequests = settings.Get<int>("web.maxConcurrentRequests");
        _semaphore = maxConcurrentRequests > 0 ? new SemaphoreSlim(maxConcurrentRequests) : null;
    }

    public async Task Invoke(HttpContext context)
    {
        if (_semaphore == null)
        {
            await _next(context);
            return;
        }

        if (!await _semaphore.WaitAsync(0))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            return;
        }

        try
        {
            await _next(context);
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
