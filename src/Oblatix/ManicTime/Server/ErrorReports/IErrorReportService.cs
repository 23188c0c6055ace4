namespace Oblatix.ManicTime.Server.ErrorReports;

public interface IErrorReportService
{
    /// <summary>
    /// Logs the error and gives what the client sends to the error report service.
    /// </summary>
    SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails);
}
