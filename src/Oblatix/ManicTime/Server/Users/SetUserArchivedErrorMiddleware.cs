using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// An archived user gets the archived error (403, code UserArchived) instead of an answer.
/// </summary>
public class SetUserArchivedErrorMiddleware
{
    public const string ErrorCode = "UserArchived";

    private readonly RequestDelegate _next;

    public SetUserArchivedErrorMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context, IUserAccessor userAccessor)
    {
        if (userAccessor.User is { IsArchived: true })
            throw new OperationValidationException(ErrorCode, "User is archived.");

        return _next(context);
    }
}
