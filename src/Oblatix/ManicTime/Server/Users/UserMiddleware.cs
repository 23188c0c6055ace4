using System.Security.Claims;
using System.Security.Principal;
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
        IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserService userService, IWindowsUserFinder windowsUserFinder)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            var userIdClaim = context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            // A Windows account signs in as its user, who is made on the first sign-in.
            var user = int.TryParse(userIdClaim, out var userId)
                ? (await userDatabase.GetUsersAsync(context.RequestAborted, userId)).SingleOrDefault()
                : OperatingSystem.IsWindows() && context.User.Identity is WindowsIdentity windowsIdentity
                    ? (await userService.GetOrCreateUserAsync(WindowsUser.Create(windowsIdentity, windowsUserFinder.GetUserDetailsAsync), context.RequestAborted)).User
                    : null;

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
