using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineSchemaType(string Name);

public record TimelineSchema(TimelineSchemaType Type);

/// <summary>
/// A tag combination ("a, b") used on a tag timeline; times in seconds since 1970.
/// </summary>
public record TimelineTag(string TagCombination, bool IsBillable, double StartTime, double Duration);

/// <summary>
/// A user's timeline from one device, or the user's server tag timeline.
/// </summary>
public class Timeline
{
    public int Id { get; set; }
    public string TimelineKey { get; set; }
    public int OwnerId { get; set; }
    public string DeviceName { get; set; }
    public TimelineSchema Schema { get; set; }
    public TimelineTag[] Tags { get; set; } = [];

    public string GetDeviceDisplayName() => DeviceName;
}

public interface ITimelineService
{
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps timelines as documents in the store.
/// </summary>
public class TimelineService(DocumentDatabase documentDatabase) : DocumentStore<Timeline>(documentDatabase), ITimelineService
{
    public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        => (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.TimelineKey == timelineKey);

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => GetAllAsync(cancellationToken);

    public Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken) => SaveAsync(timeline, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        await DeleteWhereAsync(t => t.TimelineKey == timelineKey, cancellationToken).ConfigureAwait(false);
        Logging.ApplicationLog.WriteInfo("Timeline {0} deleted by {1}: {2}", timelineKey, deletedByUserId?.ToString() ?? "the server", reason);
    }
}
