using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ResponseHeaders;

/// <summary>
/// Adds the headers that the settings name to every response.
/// </summary>
public class ResponseHeadersMiddleware
{
    private readonly RequestDelegate _next;

    public ResponseHeadersMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context, IGlobalAppSettingsSnapshot settings)
    {
        var headers = settings.Get<Dictionary<string, string>>("web.responseHeaders");
        if (headers?.Count > 0)
        {
            context.Response.OnStarting(() =>
            {
                foreach (var (name, value) in headers)
                    context.Response.Headers[name] = value;
                return Task.CompletedTask;
            });
        }

        return _next(context);
    }
}
