using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var allSortSettings = await sessionSortSettingsService.GetManyByUserIdAsync(user.UserId, cancellationToken);
        foreach (var sortSettings in allSortSettings)
            await sessionSortSettingsService.DeleteAsync(sortSettings.SortSettingsId, cancellationToken);

        await DeleteUserTimelinesAsync(user.UserId, cancellationToken);
        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken);
    }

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
        // The record is flagged and updated, not removed, and its linked data stays.
        serverUser.Deleted = true;
        var user = await databaseDomain.Update(serverUser);
        logger.LogInformation("User status changed to deleted for {User}.", serverUser);
        return user;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var activeUsers = await database.GetUsersAsync(cancellationToken);
        // SingleOrDefault throws if two entries share currentUserId. If the current user is not in
        // the list, every requested user gets an empty set.
        var currentUser = activeUsers.SingleOrDefault(a => a.UserId == currentUserId);
        if (currentUser == null)
            return users.ToDictionary(a => a.UserId, _ => (IReadOnlySet<ServerUserOperation>)new HashSet<ServerUserOperation>());

        // ToDictionary throws if the same UserId appears twice in users.
        return users.ToDictionary<ServerUser, int, IReadOnlySet<ServerUserOperation>>(
            user => user.UserId,
            user =>
            {
                var allowedOperations = new HashSet<ServerUserOperation>();
                if (currentUser.Deleted)
                    return allowedOperations;

                if (currentUser.UserType == UserTypes.Windows)
                {
                    // On their own record a Windows user gets only View, even with IsHammerhead
                    // set.
                    if (user.UserId == currentUser.UserId)
                        allowedOperations.Add(ServerUserOperation.View);
                    else if (currentUser.IsHammerhead)
                    {
                        if (user.UserType == UserTypes.Manictime)
                            allowedOperations.Add(ServerUserOperation.ResetPassword);

                        var userWindowsId = user.UserKey;
                        // Delete is offered only when exactly one Windows account from
                        // GetUsersAsync has this user's UserKey; zero or several matches leave it
                        // out.
                        var windowsUsers = activeUsers.Where(u => u.UserKey == userWindowsId && u.UserType == UserTypes.Windows).Select(u => u.UserId).ToArray();
                        if (windowsUsers.Length == 1)
                            allowedOperations.Add(ServerUserOperation.Delete);
                    }
                }
                else if (user.UserId == currentUser.UserId)
                    return new HashSet<ServerUserOperation> {ServerUserOperation.View, ServerUserOperation.ChangeEmail};
                
                return allowedOperations;
            });
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var allowedOperations = await GetAllowedOperationsAsync(new []{user}, currentUserId, cancellationToken);
        // The key always exists because the dictionary is built from this one user.
        return allowedOperations[user.UserId].Contains(serverUserOperation);
    }
}
