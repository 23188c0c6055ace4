using System.Reactive.Subjects;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A member of a team, for all environments or (EnvironmentId) for one of them.
/// </summary>
public record TeamMember(int UserId, Operation[] Operations, string EnvironmentId = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    public int Id { get; set; } = Id;

    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

/// <summary>
/// Keeps teams, and tells its subscribers of every saved team.
/// </summary>
public class TeamDatabase(DocumentDatabase documentDatabase) : DocumentStore<Team>(documentDatabase), IObservable<TeamSaved>
{
    private readonly Subject<TeamSaved> _teamSaved = new();

    public override async Task<Team> SaveAsync(Team document, CancellationToken cancellationToken)
    {
        var team = await base.SaveAsync(document, cancellationToken).ConfigureAwait(false);
        _teamSaved.OnNext(new TeamSaved(team));
        return team;
    }

    /// <summary>
    /// The user ids of the team's members; none when there is no such team.
    /// </summary>
    public async Task<int[]> GetMemberUserIdsAsync(int teamId, CancellationToken cancellationToken)
        => (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.Id == teamId)?.Members.Select(m => m.UserId).ToArray() ?? [];

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _teamSaved.Subscribe(observer);
}
