using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService
{
    /// <summary>
    /// Active users must stay fewer than the licence allows; with no licence there is no room.
    /// </summary>
    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.Evaluate();
        if (license == null)
            return false;

        var activeUsers = (await _userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false)).Count(u => u.IsActive && !u.IsArchived);
        return license.Details.MaxUsers is not { } maxUsers || activeUsers < maxUsers;
    }

    /// <summary>
    /// A user whose username has changed is still found by the key it was created with.
    /// </summary>
    private async Task<ServerUser?> GetOrRedirectUserAsync(string username, CancellationToken cancellationToken)
        => (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.Manictime, username), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault(u => !u.IsDeleted);

    private async Task<ServerUser?> SetActiveAsync(IUserSource userSource, bool isActive, CancellationToken cancellationToken)
    {
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
            return null;

        user.IsActive = isActive;
        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var timeline in (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.OwnerId == userId))
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "User deleted", null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A user's own expected work hours are kept in the global settings by user id.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Delete($"customWorkTimeSettings['{userId}']");
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
