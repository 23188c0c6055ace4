namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// One user's day: start and end as seconds since midnight, duration in seconds.
/// </summary>
public record StartEndReportItem(int UserId, DateOnly Day, int? StartTime, int? EndTime, int? Duration);
