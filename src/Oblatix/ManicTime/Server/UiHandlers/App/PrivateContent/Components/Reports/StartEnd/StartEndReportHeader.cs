/*
 * Holds the summary figures shown above the start/end report: nullable averages and totals, plus
 * flags for whether the totals are within limits and which checks are enabled.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public record StartEndReportHeader(int? AverageStartTime, int? AverageEndTime, int? AverageDuration, int? TotalLateForWork, int? TotalEarlyLeave, bool TotalLateForWorkOk, bool TotalEarlyLeaveOk, bool RequiredPresenceEnabled, bool ExpectedUserWorkHoursEnabled)
{
    /// <summary>
    /// Empty sets every number to null and every flag to false.
    /// </summary>
    public static readonly StartEndReportHeader Empty = new(null, null, null, null, null, false, false, false, false);
}
