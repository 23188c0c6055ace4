using Oblatix.ManicTime.Server.Mailing.EmailReport;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>
/// Reads the stored names, without regard to case; none gives the first value (the legacy one).
/// </summary>
public static class EmailReportRecipientTypeFormatter
{
    public static EmailReportRecipientType ParseEmailReportRecipientType(string value)
        => Enum.TryParse<EmailReportRecipientType>(value, true, out var type) ? type : default;
}

public static class EmailReportTypeFormatter
{
    public static MailReportType ParseMailReportType(string value)
        => Enum.TryParse<MailReportType>(value, true, out var type) ? type : default;
}
