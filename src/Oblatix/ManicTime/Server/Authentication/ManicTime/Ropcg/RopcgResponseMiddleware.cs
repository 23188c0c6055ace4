using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

/// <summary>
/// Sends the password grant's result as the OAuth token response.
/// </summary>
public class RopcgResponseMiddleware
{
    private readonly RequestDelegate _next;

    public RopcgResponseMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        // Without a result from RopcgMiddleware the request goes on untouched.
        if (context.Items[typeof(RopcgResult)] is not RopcgResult result)
        {
            await _next(context);
            return;
        }

        // Token replies, errors included, are marked no-store so no cache keeps them.
        context.Response.Headers.CacheControl = "no-store";
        if (result.Error != null)
        {
            // Every grant error is a 400 with error and error_description fields.
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsJsonAsync(new Dictionary<string, string> { ["error"] = result.Error, ["error_description"] = result.ErrorDescription });
            return;
        }

        await context.Response.WriteAsJsonAsync(new Dictionary<string, object>
        {
            ["access_token"] = result.AccessToken,
            ["token_type"] = "bearer",
            ["expires_in"] = result.ExpiresIn,
        });
    }
}
