using System.Security.Claims;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

public static class ManicTimeAuthenticationExtensions
{
    public const string Scheme = "ManicTime";

    /// <summary>
    /// Built-in sign-in: bearer tokens from /api/token, protected with keys kept in the data folder.
    /// </summary>
    public static IServiceCollection AddManicTimeAuthentication(this IServiceCollection services, IContainer container)
    {
        // The data protection keys come from the Autofac container passed in, which already holds
        // the key repository.
        services.AddDataProtectionWithAutofacKeys(container);
        // ManicTime becomes the default scheme, so an [Authorize] that names no scheme uses this
        // handler.
        services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, BearerAuthenticationHandler>(Scheme, null);
        return services;
    }
}

public class BearerAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly BearerTokenFormat _tokenFormat;

    public BearerAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, BearerTokenFormat tokenFormat)
        : base(options, logger, encoder)
    {
        _tokenFormat = tokenFormat;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var authorization = Request.Headers.Authorization.ToString();
        // A header without the Bearer prefix (compared ignoring case) gives NoResult, so the
        // request stays anonymous rather than failing.
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(AuthenticateResult.NoResult());

        // The prefix is seven characters and the rest is trimmed, so "bearer  abc " yields the
        // token "abc". A token that does not unprotect gives Fail.
        var userId = _tokenFormat.Unprotect(authorization["Bearer ".Length..].Trim());
        if (userId == null)
            return Task.FromResult(AuthenticateResult.Fail("Invalid token."));

        // The principal carries only the user id as NameIdentifier; nothing else about the user is
        // looked up here.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId.Value.ToString())], Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
