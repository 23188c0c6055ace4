using Oblatix.ManicTime.Shared.DocumentDb;
using Plugins;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id, string Name, string[] TagCombinations)
{
    public int Id { get; set; } = Id;
}

public class TagCombinationListDatabase(DocumentDatabase documentDatabase) : DocumentStore<TagCombinationList>(documentDatabase)
{
    /// <summary>
    /// The users that a list is assigned to without a team; null when there is no list.
    /// </summary>
    public async Task<int[]> TryGetEligibleUsersWithoutTeamsAsync(AssignmentUpdater assignmentUpdater, CancellationToken cancellationToken)
    {
        var listIds = (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(l => l.Id).ToHashSet();
        // Null means that no list exists. An empty array means lists exist but no user has one
        // assigned without a team.
        if (listIds.Count == 0)
            return null;

        // Assignments to lists that no longer exist are ignored, and each user appears once.
        return (await assignmentUpdater.GetAssignmentsAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.TeamId == null && listIds.Contains(a.TagCombinationListId))
            .Select(a => a.UserId)
            .Distinct()
            .ToArray();
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true, cancellationToken);
}
