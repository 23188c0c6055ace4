/*
 * Holds the target URL, content type and body of an error report request.
 */
namespace Oblatix.ManicTime.Server.ErrorReports
{
    public class SendErrorReportDetails
    {
        public string Url { get; set; }

        public string ContentType { get; set; }

        public string Content { get; set; }
    }
}
