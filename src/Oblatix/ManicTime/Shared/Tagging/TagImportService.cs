using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Concat,
    Replace,
}

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// Puts the source timeline's tags on the target: added to its own (Concat) or instead of them.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        target.Tags = tagMode == TagMode.Concat ? target.Tags.Concat(source.Tags).ToArray() : source.Tags;
        await timelineService.SaveTimelineAsync(target, cancellationToken).ConfigureAwait(false);
    }
}
