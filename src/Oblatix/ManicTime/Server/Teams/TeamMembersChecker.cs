using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    /// <summary>
    /// The teams in which the current user holds the operation.
    /// </summary>
    public async Task<Team[]> GetTeamsCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.Members.Any(m => m.UserId == userId && m.Operations.Contains(operation)))
            .ToArray();
    }

    /// <summary>
    /// The other members of the teams in which the current user holds the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
        => (await GetTeamsCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != userAccessor.User.UserId)
            .ToArray();
}
