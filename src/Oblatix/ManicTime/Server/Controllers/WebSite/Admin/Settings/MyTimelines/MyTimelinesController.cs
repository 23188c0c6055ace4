using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

[Route("ui-api/myTimelines")]
[Authorize]
public class MyTimelinesController(MyTimelinesControllerService service) : Controller
{
    /// <summary>
    /// Any signed-in user may call this. The key is passed on exactly as given in the route.
    /// </summary>
    [HttpPost("{timelineKey}/merge")]
    public Task Merge(string timelineKey, CancellationToken cancellationToken)
        => service.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
}
