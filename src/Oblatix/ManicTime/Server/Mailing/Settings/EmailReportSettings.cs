namespace Oblatix.ManicTime.Server.Mailing.Settings;

/// <summary>
/// An email report of a team (TeamId) or a user (UserId), sent to its recipients.
/// </summary>
public record EmailReportSettings(
    int Id,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsYearlySelected,
    string[] Recipients,
    int[] RecipientIds,
    TimeOnly? TimeOfDay,
    string RecipientType,
    double OvertimeThreshold,
    string MailReportType);

/// <summary>
/// When an email report was last sent, per period.
/// </summary>
public record EmailReportStateWithLegacySettings(int Id, DateTime? MonthlyLastSend, DateTime? WeeklyLastSend, DateTime? YearlyLastSend);

/// <summary>
/// A team email report with its send times, as older servers kept it.
/// </summary>
public record LegacyEmailReportWithStateDocument(
    int Id,
    int? TeamId,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string Recipients,
    TimeOnly? StartTime,
    DateTime? MonthlyLastSend,
    DateTime? WeeklyLastSend,
    DateTime? AnnualLastSend);
