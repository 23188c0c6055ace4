/*
 * Shapes the start/end report response as the item rows plus a header model built from
 * StartEndReportHeader.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

public record StartEndReportsResponse(StartEndReportItem[] Items, StartEndReportHeaderModel Header);

public record StartEndReportHeaderModel(int? AverageStartTime, int? AverageEndTime, int? AverageDuration, int? TotalLateForWork, int? TotalEarlyLeave, bool TotalLateForWorkOk, bool TotalEarlyLeaveOk, bool RequiredPresenceEnabled)
{
    /// <summary>
    /// Copies each field across one by one. ExpectedUserWorkHoursEnabled has no slot in the header
    /// model, so it is dropped.
    /// </summary>
    public static StartEndReportHeaderModel CreateFromResult(StartEndReportHeader model)
        => new(model.AverageStartTime, model.AverageEndTime, model.AverageDuration, model.TotalLateForWork, model.TotalEarlyLeave, model.TotalLateForWorkOk, model.TotalEarlyLeaveOk, model.RequiredPresenceEnabled);
}
