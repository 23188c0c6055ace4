using System.Runtime.Serialization;

namespace Oblatix.ManicTime.Shared.ErrorReports;

[DataContract(Namespace = "")]
public class Error
{
    [DataMember] public string ErrorType { get; set; }
    [DataMember] public string Message { get; set; }
}

[DataContract(Namespace = "")]
public class ErrorReport
{
    [DataMember] public string ProductVersion { get; set; }
    [DataMember] public string InstallationId { get; set; }
    [DataMember] public Error Error { get; set; }
    [DataMember] public string EmailAddress { get; set; }
    [DataMember] public string Comment { get; set; }
    [DataMember] public DateTime CreatedUtc { get; set; }
}

public static class SharedErrorReportFactory
{
    public static ErrorReport Create(string productVersion, string installationId, Error error, string emailAddress, string comment)
        => new()
        {
            ProductVersion = productVersion,
            InstallationId = installationId,
            Error = error,
            EmailAddress = emailAddress,
            Comment = comment,
            CreatedUtc = DateTime.UtcNow,
        };
}
