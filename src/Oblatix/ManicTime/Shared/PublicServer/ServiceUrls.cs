namespace Oblatix.ManicTime.Shared.PublicServer;

public static class ServiceUrls
{
    /// <summary>
    /// The public service that error reports are sent to; the client posts them there. No such
    /// service is reached from here, so the address names no real host.
    /// </summary>
    public const string ErrorReportService = "https://errorreports.invalid/api";
}
