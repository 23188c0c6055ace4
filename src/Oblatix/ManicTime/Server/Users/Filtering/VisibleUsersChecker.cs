/*
 * Decides which users the current user may see, combining tenancy mode, the caller's authorization
 * token and team membership. Both public methods end in GetUsersVisibleToCurrentUserAsync, where a
 * null id list means all users and an empty one means none. Users are loaded from the user
 * database only when the caller might see someone other than themselves. Holders of the ViewUsers
 * operation see every loaded user, and everyone else sees only themselves plus the team members
 * they are authorized to view.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;

        public VisibleUsersChecker(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IUserAccessor userAccessor,
            IUserDatabase userDatabase,
            IMultitenancySettings multitenancySettings,
            TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }
        
        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(
            CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets users specified in userIdsToCheck that the current user is allowed to view.
        /// If userIdsToCheck is null, then all users that the user is allowed to view are returned.
        /// </summary>
        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
            int[] userIdsToCheck, CancellationToken cancellationToken = default)
        {
            if(userIdsToCheck?.Length == 0)
                return Array.Empty<ServerUser>();
            
            // With multitenancy enabled the caller sees only themselves. For a null list, or one
            // containing their id, the result is the current user; otherwise it is empty.
            if(_multitenancySettings.Enabled)
            {
                return userIdsToCheck == null
                    || userIdsToCheck.Contains(_userAccessor.User.UserId)
                    ? new[] {_userAccessor.User}
                    : Array.Empty<ServerUser>();
            }

            // Asking only for one's own id skips the database and the permission checks.
            if(userIdsToCheck?.Length == 1
                && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return new[] {_userAccessor.User};
            }
            
            var users = userIdsToCheck == null
                ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
                : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

            if(_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }

            var otherTeamMembers = 
                await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);

            // Example: user 5 requests ids 3, 5 and 7, and user 7 is the only team member they are
            // authorized to view. The result is users 5 and 7, if the database found them, and
            // user 3 is dropped.
            var returnUserIds = otherTeamMembers
                .Select(a => a.UserId)
                .Append(_userAccessor.User.UserId)
                .ToHashSet();
            
            return users
                .Where(a => returnUserIds.Contains(a.UserId))
                .ToArray();
        }
    }
}
