/*
 * Builds the view model for the email settings form from the stored email settings in the global
 * settings snapshot.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    public class EmailModel
    {
        public bool MailingEnabled { get; set; }
        public string FromMail { get; set; }
        public string FromMailAddress { get; set; }
        public int PredefinedSmtpProviderId { get; set; }
        public int? Port { get; set; }
        public string HostName { get; set; }
        public bool SslEnabled { get; set; }
        public bool AuthEnabled { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public EmailModel(
                IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            var settings = settingsSnapshot.GetEmailSettings();

            FromMail = settings.MailAddress.DisplayName;
            FromMailAddress = settings.MailAddress.Address;
            PredefinedSmtpProviderId = settings.SmtpProviderId;
            Port = settings.EmailPort;
            HostName = settings.EmailHostName;
            // Mailing counts as enabled whenever a host name is stored; there is no separate
            // stored flag for it.
            MailingEnabled = HostName != null;
            SslEnabled = settings.EmailSslEnabled;
            Username = settings.EmailUsername;
            // Authentication shows as enabled only when both a username and a password are stored.
            AuthEnabled = Username != null && settings.EmailPassword != null;
            // The stored password is never copied into the model; a fixed placeholder string is
            // shown instead.
            Password = "xxxxxxxxx";
        }
    }
}
