using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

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
		await _next.Invoke(context);
    }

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
