using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;

public class RopcgOptions
{
    public string TokenPath { get; set; }
}

/// <summary>
/// The outcome of a password grant: a token, or an OAuth error.
/// </summary>
public record RopcgResult(string AccessToken, int ExpiresIn, string Error, string ErrorDescription);

/// <summary>
/// The OAuth resource owner password credentials grant: checks the form's username and password
/// against the stored hash and leaves the result for RopcgResponseMiddleware to send.
/// </summary>
public class RopcgMiddleware
{
    private readonly RequestDelegate _next;
    private readonly RopcgOptions _options;

    public RopcgMiddleware(RequestDelegate next, IOptions<RopcgOptions> options)
    {
        _next = next;
        _options = options.Value;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher, BearerTokenFormat tokenFormat)
    {
        // Only a POST to the configured token path is handled. PathString equality ignores case.
        if (!HttpMethods.IsPost(context.Request.Method) || context.Request.Path != _options.TokenPath)
        {
            await _next(context);
            return;
        }

        if (!context.Request.HasFormContentType)
        {
            // This middleware never writes the response. It leaves the result in Items and always
            // calls next, so RopcgResponseMiddleware must come later in the pipeline.
            context.Items[typeof(RopcgResult)] = new RopcgResult(null, 0, "invalid_request", "The request must be a form.");
            await _next(context);
            return;
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        if (form["grant_type"] != "password")
        {
            context.Items[typeof(RopcgResult)] = new RopcgResult(null, 0, "unsupported_grant_type", "Only the password grant is supported.");
        }
        else
        {
            // Deleted users are skipped. SingleOrDefault throws if two live users share the
            // username.
            var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.Manictime, form["username"]), context.RequestAborted))
                .SingleOrDefault(u => !u.IsDeleted);
            // An unknown user, an inactive user and a wrong password all give the same
            // invalid_grant. ExpiresIn is the lifetime in whole seconds, e.g. 1.5 hours gives
            // 5400.
            context.Items[typeof(RopcgResult)] = user != null && user.IsActive && passwordHasher.VerifyPassword(user.Password, form["password"])
                ? new RopcgResult(tokenFormat.Protect(user.UserId), (int)tokenFormat.Lifetime.TotalSeconds, null, null)
                : new RopcgResult(null, 0, "invalid_grant", "The username or password is incorrect.");
        }

        await _next(context);
    }
}
