using Oblatix.ManicTime.Shared.DocumentDb;

namespace Plugins;

/// <summary>
/// A tag combination list given to a user, directly or through a team, until an optional time.
/// </summary>
public record Assignment(int Id, int UserId, int? TeamId, int TagCombinationListId, DateTime? ValidUntil)
{
    public int Id { get; set; } = Id;
}

public class AssignmentDatabase(DocumentDatabase documentDatabase) : DocumentStore<Assignment>(documentDatabase)
{
    public Task DeleteAllAsync(IEnumerable<int> ids, CancellationToken cancellationToken) => DeleteWhereAsync(a => ids.Contains(a.Id), cancellationToken);
}

public class AssignmentUpdaterFactory(AssignmentDatabase assignmentDatabase)
{
    /// <summary>
    /// An updater over the assignments still valid at the given time.
    /// </summary>
    public AssignmentUpdater Create(DateTime time) => new(assignmentDatabase, time);

    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => Task.FromResult(new AssignmentUpdater(assignmentDatabase, null));
}

/// <summary>
/// Reads the assignments once and deletes the chosen ones at CommitAsync.
/// </summary>
public class AssignmentUpdater(AssignmentDatabase assignmentDatabase, DateTime? time) : IDisposable
{
    private Assignment[] _assignments;
    private readonly List<Func<Assignment, bool>> _deletions = [];

    public async Task<Assignment[]> GetAssignmentsAsync(CancellationToken cancellationToken)
        => _assignments ??= (await assignmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => time == null || a.ValidUntil == null || a.ValidUntil > time)
            .ToArray();

    public void DeleteAll() => _deletions.Add(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate) => _deletions.Add(predicate);

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        var deleted = (await GetAssignmentsAsync(cancellationToken).ConfigureAwait(false)).Where(a => _deletions.Any(d => d(a))).Select(a => a.Id).ToArray();
        await assignmentDatabase.DeleteAllAsync(deleted, cancellationToken).ConfigureAwait(false);
        _deletions.Clear();
    }

    public void Dispose()
    {
    }
}
