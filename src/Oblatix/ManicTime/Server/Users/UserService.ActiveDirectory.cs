/*
 * Refreshes a stored user's username, display name and email from Windows account data, but only
 * when the server uses Windows authentication.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
            
            // The user's UserKey is treated as a Windows security identifier. With any other
            // authentication type, or with no matching account, nothing changes.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                : null;
            if(windowsUser == null)
                return;

            var configuredTimeout = TimeSpan.FromSeconds(30);
            var userDetails = 
                await windowsUser.GetUserDetailsAsync(configuredTimeout, cancellationToken);

            // Because && binds tighter than ||, a difference in name, username or email each
            // triggers the update on its own. A null name or email from the lookup, including a
            // timed-out lookup, leaves that field unchanged.
            if(userDetails != null && userDetails.Name != null && user.DisplayName != userDetails.Name
                || user.Username != windowsUser.Username
                || userDetails != null && userDetails.Email != null && user.Email != userDetails.Email)
            {
                user = user.Update(
                    username: windowsUser.Username,
                    displayName: userDetails?.Name ?? user.DisplayName,
                    userKey: user.UserKey,
                    email: userDetails?.Email ?? user.Email);

                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
