namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change of a timeline entity; EntityId is the entity's id on the timeline.
/// </summary>
public record Change(int EntityId, EntityValues Values);

/// <summary>
/// The start and end of an activity, kept only when the end comes after the start.
/// </summary>
public record ActivityTimeInterval(DateTime Start, DateTime End)
{
    public static ActivityTimeInterval CreateValidOrNull(DateTime? start, DateTime? end)
        => start is { } s && end is { } e && e > s ? new ActivityTimeInterval(s, e) : null;

    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", new[] { Start, End });
}
