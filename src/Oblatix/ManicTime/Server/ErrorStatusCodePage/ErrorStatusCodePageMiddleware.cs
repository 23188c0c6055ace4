/*
 * Replaces empty error responses to page requests with an embedded HTML error page. Whether the
 * request is a page request is decided before the rest of the pipeline runs. Once that returns,
 * the page is written only for statuses 400 to 599 on responses that have not started.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Controllers.Api;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage;

public class ErrorStatusCodePageMiddleware
{
	private readonly RequestDelegate _next;

	private readonly ILogger<ErrorStatusCodePageMiddleware> _logger;

	public ErrorStatusCodePageMiddleware(RequestDelegate next, ILogger<ErrorStatusCodePageMiddleware> logger)
	{
		_next = next;
		_logger = logger;
	}

	public async Task Invoke(HttpContext context)
	{
		// Read before the rest of the pipeline, which may fill in the Accept header.
		var isPageRequest = !ApiHelper.IsJavascriptRequest(context.Request);

		await _next.Invoke(context);

		if (HasResponseStarted(context.Response) || !IsErrorStatusCode(context.Response) || !isPageRequest)
			return;

		_logger.LogDebug("Error page sent for status {statusCode}", context.Response.StatusCode);
		context.Response.ContentType = "text/html; charset=utf-8";
		await context.Response.WriteAsync(ErrorStatusCodePageResources.Error);
    }

	/// <summary>
	/// A response also counts as started when it already has a content length or a content type, so
	/// a body set downstream is never overwritten.
	/// </summary>
	private bool HasResponseStarted(HttpResponse response)
	{
		if (!response.HasStarted)
		{
			if (!response.ContentLength.HasValue)
			{
				return !string.IsNullOrEmpty(response.ContentType);
			}

			return true;
		}

		return true;
	}

	private bool IsErrorStatusCode(HttpResponse response) => response.StatusCode >= 400 && response.StatusCode < 600; 
}
