using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The SMTP account that the server sends mail from.
/// </summary>
public record EmailSettings(
    MailAddress MailAddress,
    int SmtpProviderId,
    int? EmailPort,
    string EmailHostName,
    bool EmailSslEnabled,
    string EmailUsername,
    string EmailPassword);

public static class EmailSettingsExtensions
{
    /// <summary>
    /// MailAddress throws if the from address is missing or badly formed. With the snapshot from
    /// GlobalAppSettings, missing keys read as null, 0 or false.
    /// </summary>
    public static EmailSettings GetEmailSettings(this IGlobalAppSettingsSnapshot settings)
        => new(
            new MailAddress(settings.Get<string>("email.fromAddress"), settings.Get<string>("email.fromName")),
            settings.Get<int>("email.smtpProviderId"),
            settings.Get<int?>("email.port"),
            settings.Get<string>("email.hostName"),
            settings.Get<bool>("email.sslEnabled"),
            settings.Get<string>("email.username"),
            settings.Get<string>("email.password"));
}
