/*
 * Turns known exceptions thrown further down the pipeline into HTTP error responses. Reflection
 * wrappers are unwrapped first. Error-code exceptions then map to 403, 409 or 400 with an
 * ErrorResponse body, and security, validation, not-found and concurrency exceptions map to 403,
 * 400, 404 and 409 with their message as plain text. Cancellations caused by the client aborting
 * the request are only logged. Any other exception, or any exception raised after the response has
 * started, propagates unchanged.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.ExceptionServices;
using System.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Checks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ExceptionHandling;

public class ActionExceptionHandlingMiddleware
{
    private readonly RequestDelegate _next;
    
    private readonly ILogger<ActionExceptionHandlingMiddleware> _logger;

    public ActionExceptionHandlingMiddleware(RequestDelegate next, ILogger<ActionExceptionHandlingMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        try
        {
            await _next.Invoke(context);
        }
        catch (OperationCanceledException e) when (e.CancellationToken == context.RequestAborted)
        {
            _logger.LogInformation("Request canceled: {method} {path}", context.Request.Method, context.Request.Path);
        }
        catch (Exception e) when (!context.Response.HasStarted)
        {
            string? errorCodeText = null;

            switch (FindActualException(e))
            {
                case ErrorCodeException ecException:
                {
                    // The subclass cases come before the default, so an
                    // OperationValidationException gets 403 and a ConcurrencyValidationException
                    // gets 409 rather than 400.
                    switch (ecException)
                    {
                        case OperationValidationException:
                            context.Response.StatusCode = StatusCodes.Status403Forbidden;
                            break;
                        case ConcurrencyValidationException:
                            context.Response.StatusCode = StatusCodes.Status409Conflict;
                            break;
                        default:
                            context.Response.StatusCode = StatusCodes.Status400BadRequest;
                            break;
                    }
                    
                    // The body is written only when the caught exception's message is non-empty;
                    // otherwise only the status code is set.
                    if (!string.IsNullOrEmpty(e.Message))
                    {
                        await context.WriteResultAsync(new ObjectResult(new ErrorResponse(ecException.ErrorCode)));
                    }

                    // Appended to the log line below; an error code X gives " (X)".
                    errorCodeText = " (" + ecException.ErrorCode + ")";
                    break;
                }
                case SecurityException sExc:
                    await WriteContentResultAsync(context, sExc.Message, StatusCodes.Status403Forbidden);
                    break;
                case ValidationException vExc:
                    await WriteContentResultAsync(context, vExc.Message, StatusCodes.Status400BadRequest);
                    break;
                case NotFoundException nfExc:
                    await WriteContentResultAsync(context, nfExc.Message, StatusCodes.Status404NotFound);
                    break;
                case ConcurrencyException cnExc:
                    await WriteContentResultAsync(context, cnExc.Message, StatusCodes.Status409Conflict);
                    break;
                default:
                    // A bare throw rethrows the original caught exception, not the unwrapped one,
                    // and keeps its stack trace.
                    throw;
            }

            _logger.LogInformation(
                "Error status {statustCode} response returned for exception '{exceptionName}'{errorCodeText}: {exceptionMessage}",
                context.Response.StatusCode, e.GetType().Name, errorCodeText, e.Message);
        }
    }

    /// <summary>
    /// Peels off nested TargetInvocationException wrappers to reach the exception thrown by the
    /// invoked code; if a wrapper has no inner exception the loop ends on null and the original
    /// exception is returned.
    /// </summary>
    private Exception FindActualException(Exception exception)
    {
        var actual = exception;

        while (actual is TargetInvocationException)
        {
            actual = actual.InnerException;   
        }

        return actual ?? exception;
    }
    
    private Task WriteContentResultAsync(HttpContext context, string content, int statusCode)
    {
        return context.WriteResultAsync(new ContentResult { Content = content, ContentType = "text/plain", StatusCode = statusCode });
    }
}

/// <summary>
/// Body written for error-code exceptions; it carries only the error code, not the message.
/// </summary>
public class ErrorResponse
{
    public string ErrorCode { get; }

    public ErrorResponse(string errorCode)
    {
        ErrorCode = errorCode;
    }
}
