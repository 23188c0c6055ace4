/*
 * Computes which management operations each user may have performed on them, and handles soft
 * deletion and user-source creation. Allowed operations come from the configured authentication
 * type, the acting user's id and whether the user count is below the license limit, combined with
 * the users loaded from the database. The single-operation check reuses the batch computation.
 */
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public IUserSource CreateUserSource(
                string username,
        string displayName = null,
        string password = null,
        string token = null,
        string cookieSecret = null,
        string lockSecret = null,
        string passwordResetSecret = null)
        => new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Deactivation only sets the deleted flag and saves the record; nothing is removed.
        serverUser.IsDeleted = true;
        var user = await _userDatabase.SaveAsync(serverUser, cancellationToken);
        _logger.LogInformation("User status changed to deleted for {User}.", serverUser);
        return user;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // The full user list is loaded on every call, even when only one user is being checked.
        var activeUsers = await _userDatabase.GetUsersAsync(cancellationToken);
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var userAllowedOperationsBuilder = new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId, isUserCountBelowLicenseLimit);
        return new UsersAllowedOperationsBuilder(userAllowedOperationsBuilder, activeUsers).GetAllowedOperations(users);
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var allowedOperations = await GetAllowedOperationsAsync(new []{user}, currentUserId, cancellationToken);
        // The dictionary indexer throws KeyNotFoundException if the result has no entry for this
        // user's id.
        return allowedOperations[user.UserId].Contains(serverUserOperation);
    }
}
