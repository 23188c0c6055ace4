using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Logging;

/// <summary>
/// Logs the requests that the request-logging settings match; the matcher is made again when those
/// settings change.
/// </summary>
public class RequestLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly GlobalAppSettings _settings;
    private readonly ILogger<RequestLoggingMiddleware> _logger;
    private readonly ILogger<RequestMatcher> _matcherLogger;
    private RequestLoggingSettings _requestLoggingSettings;
    private RequestMatcher _matcher;

    public RequestLoggingMiddleware(RequestDelegate next, GlobalAppSettings settings, ILogger<RequestLoggingMiddleware> logger, ILogger<RequestMatcher> matcherLogger)
    {
        _next = next;
        _settings = settings;
        _logger = logger;
        _matcherLogger = matcherLogger;
        UpdateMatcher();
        // Each settings change re-reads the request-logging entry; the matcher is rebuilt only
        // when that entry differs.
        settings.Subscribe(_ => UpdateMatcher());
    }

    public async Task Invoke(HttpContext context)
    {
        // Unmatched requests pay only for the match test, with no timing or logging.
        if (!_matcher.IsMatch(context))
        {
            await _next(context);
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        _logger.LogInformation("Request {method} {path}{query}", context.Request.Method, context.Request.Path, context.Request.QueryString);
        await _next(context);
        // Skipped when a later step throws. The elapsed time covers the whole rest of the
        // pipeline.
        _logger.LogInformation("Response {statusCode} for {method} {path} in {elapsed} ms", context.Response.StatusCode, context.Request.Method, context.Request.Path, stopwatch.ElapsedMilliseconds);
    }

    private void UpdateMatcher()
    {
        var snapshot = _settings.GetSnapshot();
        var requestLoggingSettings = snapshot.Get<RequestLoggingSettings>("logging.requests") ?? RequestLoggingSettings.Default;
        // The first call always builds a matcher, since no settings are held yet.
        if (_requestLoggingSettings != null && _requestLoggingSettings.AreEqualTo(requestLoggingSettings))
            return;

        _requestLoggingSettings = requestLoggingSettings;
        // The debug flag is read afresh through the delegate, so changing it needs no new matcher.
        _matcher = RequestMatcher.Create(() => _settings.GetSnapshot().Get<bool>("logging.debug"), requestLoggingSettings, _matcherLogger);
    }
}
