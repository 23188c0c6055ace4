using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// For each visible user and reported day with timeline entries, the earliest start and the latest
/// end; the day of an entry is the server's local day on which it starts.
/// </summary>
public class StartEndReportsRequestHandler(TeamDatabase teamDatabase, VisibleUsersChecker visibleUsersChecker,
    ITimelineService timelineService, IUserAccessor userAccessor, TimeProvider timeProvider)
    : IRequestHandler<StartEndReportsRequest, StartEndReportsResponse>
{
    public async Task<StartEndReportsResponse> Handle(StartEndReportsRequest request, CancellationToken cancellationToken)
    {
        var userIds = request.TeamId is { } teamId
            ? await teamDatabase.GetMemberUserIdsAsync(teamId, cancellationToken).ConfigureAwait(false)
            : request.UserIds is { Length: > 0 } ? request.UserIds.Select(int.Parse).ToArray() : [userAccessor.User.UserId];
        var users = await visibleUsersChecker.GetUsersVisibleToCurrentUserAsync(userIds, cancellationToken).ConfigureAwait(false);

        var daysOfWeek = (request.DaysOfWeek ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Enum.Parse<DayOfWeek>(d, true))
            .ToHashSet();
        var timeZone = timeProvider.LocalTimeZone;
        var timelines = await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var items = users.SelectMany(user => timelines.Where(t => t.OwnerId == user.UserId)
                .SelectMany(t => t.Tags)
                .GroupBy(tag => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UnixEpoch.AddSeconds(tag.StartTime), timeZone).DateTime))
                .Where(day => day.Key >= request.From && day.Key <= request.To && (daysOfWeek.Count == 0 || daysOfWeek.Contains(day.Key.DayOfWeek)))
                .OrderBy(day => day.Key)
                .Select(day =>
                {
                    var localMidnight = day.Key.ToDateTime(TimeOnly.MinValue);
                    var midnight = new DateTimeOffset(localMidnight, timeZone.GetUtcOffset(localMidnight)).ToUnixTimeSeconds();
                    var start = (int)(day.Min(tag => tag.StartTime) - midnight);
                    var end = (int)(day.Max(tag => tag.StartTime + tag.Duration) - midnight);
                    return new StartEndReportItem(user.UserId, day.Key, start, end, end - start);
                }))
            .ToArray();

        int Average(Func<StartEndReportItem, int?> value) => (int)Math.Round(items.Average(value)!.Value);
        var header = items.Length == 0
            ? StartEndReportHeader.Empty
            : new StartEndReportHeader(Average(i => i.StartTime), Average(i => i.EndTime), Average(i => i.Duration), null, null, false, false, false,
                users.Any(u => u.ExpectedWorkHoursByDay?.Enabled == true));
        return new StartEndReportsResponse(items, StartEndReportHeaderModel.CreateFromResult(header));
    }
}
