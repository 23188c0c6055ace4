using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    /// <summary>
    /// The user's tag timeline kept on the server: the one that belongs to no device.
    /// </summary>
    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
        => (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(t => t.OwnerId == ownerId && t.DeviceName == null && t.Schema?.Type.Name == ChangeLogSchemas.Tag.Type.Name);
}
