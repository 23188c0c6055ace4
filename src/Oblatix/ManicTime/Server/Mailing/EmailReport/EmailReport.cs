namespace Oblatix.ManicTime.Server.Mailing.EmailReport;

/// <summary>
/// Team is the default value (0) of this enum.
/// </summary>
public enum EmailReportRecipientType
{
    Team,
    User,
}

/// <summary>
/// Summary is the default value (0) of this enum.
/// </summary>
public enum MailReportType
{
    Summary,
    Overtime,
}

/// <summary>
/// An email report as the mailer sends it.
/// </summary>
public record EmailReport(
    int Id,
    EmailReportRecipientType RecipientType,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsYearlySelected,
    string[] Recipients,
    int[] RecipientIds,
    TimeOnly? TimeOfDay,
    MailReportType MailReportType,
    double OvertimeThreshold);
