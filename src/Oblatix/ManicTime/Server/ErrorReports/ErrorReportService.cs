/*
 * Builds the request details for sending a browser-side error report; nothing is sent here. Save
 * first writes the details to the application log, then returns a URL, an XML content type and a
 * body. The body is an ErrorReport from SharedErrorReportFactory carrying an S-prefixed version
 * and one Error of type Javascript, serialized with DataContractSerializer into a string.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.PublicServer;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.ErrorReports;
using System.Runtime.Serialization;
using System.Text;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ErrorReports;

public class ErrorReportService : IErrorReportService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ErrorReportService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails)
    {
        ApplicationLog.WriteError("Javascript error: " + errorDetails);
        return CreateErrorReportDetails(emailAddress, comment, errorDetails);
    }

    private SendErrorReportDetails CreateErrorReportDetails(string emailAddress, string comment, string errorDetails)
    {
        return new SendErrorReportDetails
        {
            Url = ServiceUrls.ErrorReportService + "/save",
            ContentType = MediaTypes.ApplicationXml,
            Content = CreateErrorContent(emailAddress, comment, errorDetails)
        };
    }

    private string CreateErrorContent(string emailAddress, string comment, string errorDetails)
    {
        // The application version gets an S prefix, so for example version 5.1 becomes S5.1.
        var productVersion = "S" + SystemInfo.Current.ApplicationVersionString;
        var error = CreateError(errorDetails);
        var errorReport = SharedErrorReportFactory.Create(productVersion, null, error, emailAddress, comment);

        return Serialize(errorReport);
    }

    private string Serialize(ErrorReport error)
    {
        using var memoryStream = new MemoryStream();
        var serializer = new DataContractSerializer(typeof(ErrorReport));
        serializer.WriteObject(memoryStream, error);
        // The stream holds the serializer's bytes, which are decoded as UTF-8 into the returned
        // content string.
        return new UTF8Encoding(false).GetString(memoryStream.ToArray());
    }

    private Error CreateError(string errorDetails)
    {
        return new Error { ErrorType = "Javascript", Message = errorDetails };
    }
}
