using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Loads the signed-in user and the operations of their roles for the rest of the request.
/// </summary>
public class UserMiddleware
{
    private readonly RequestDelegate _next;

    public UserMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase,
        IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var userIdClaim = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var user = int.TryParse(userIdClaim, out var userId)
                ? (await userDatabase.GetUsersAsync(context.RequestAborted, userId)).SingleOrDefault()
                : await userDatabase.GetByUsernameAsync(context.User.Identity.Name, context.RequestAborted);

            if (user is { IsDeleted: false })
            {
                userAccessor.User = user;
                var roles = await serverRoleDatabase.GetForUserAsync(user.UserId, user.RoleId, context.RequestAborted);
                authorizationTokenAccessor.Token = new AuthorizationToken(roles.SelectMany(r => r.Operations));
            }
        }

        await _next(context);
    }
}
