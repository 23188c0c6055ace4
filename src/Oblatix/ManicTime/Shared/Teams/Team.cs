using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId, Operation[] Operations);

public record Team(int Id, string Name, string EnvironmentId, TeamMember[] Members)
{
    public int Id { get; set; } = Id;

    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public class TeamDatabase(DocumentDatabase documentDatabase) : DocumentStore<Team>(documentDatabase);
