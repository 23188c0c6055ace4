using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.ErrorReports;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Server.Tests;

public class SettingsPartsTests
{
    /// <summary>
    /// Property names of the anonymous object become the JSON keys as written, so they must match
    /// the stored camelCase names.
    /// </summary>
    private static IGlobalAppSettingsSnapshot Snapshot(object values) => new GlobalAppSettings(JObject.FromObject(values)).GetSnapshot();

    [Fact]
    public void EmailModelShowsTheStoredSettingsWithAPlaceholderPassword()
    {
        var model = new EmailModel(Snapshot(new { email = new { fromName = "Server", fromAddress = "s@example.com", smtpProviderId = 2, port = 587, hostName = "smtp.example.com", username = "u", password = "p" } }));

        Assert.Equal(("Server", "s@example.com", 2, 587, "smtp.example.com"), (model.FromMail, model.FromMailAddress, model.PredefinedSmtpProviderId, model.Port, model.HostName));
        Assert.True(model.MailingEnabled && model.AuthEnabled);
        // The stored password is never returned; the model shows this fixed placeholder instead.
        Assert.Equal("xxxxxxxxx", model.Password);
        // An address alone does not turn mailing on.
        Assert.False(new EmailModel(Snapshot(new { email = new { fromAddress = "s@example.com" } })).MailingEnabled);
    }

    [Fact]
    public void ErrorReportIsLoggedAndDetailsNameTheServiceXmlAndReport()
    {
        // The writer is global, so it is replaced by a log in a temporary folder and restored in
        // finally, even when an assertion fails.
        var writer = ApplicationLog.Writer;
        var log = new FileLoggerWriter(Directory.CreateTempSubdirectory().FullName);
        ApplicationLog.Writer = log;
        try
        {
            var details = new ErrorReportService(new GlobalAppSettings(new JObject())).Save("a@example.com", "my comment", "TypeError: x");

            Assert.Equal(Oblatix.ManicTime.Shared.PublicServer.ServiceUrls.ErrorReportService + "/save", details.Url);
            Assert.Equal("application/xml", details.ContentType);
            Assert.Contains("<Message>TypeError: x</Message>", details.Content);
            Assert.Contains("<Comment>my comment</Comment>", details.Content);
            Assert.Contains("Javascript error: TypeError: x", File.ReadAllText(log.CurrentFilePath));
        }
        finally
        {
            ApplicationLog.Writer = writer;
        }
    }

    [Fact]
    public void ExportSettingsAndValueStrings()
    {
        var settings = Snapshot(new { display = new { decimalSeparator = ",", hourFormat = "HourFormat12", dateFormat = "dd.MM.yyyy" }, export = new { dateTimeFormat = "Unix", csvDelimiter = ";" } }).GetExportSettings();
        Assert.Equal(new ExportDataSettings(ExportDateTimeFormat.Unix, ";", ",", DisplayHourFormat.HourFormat12, "dd.MM.yyyy"), settings);

        // 3723 s is 1 h 2 min 3 s.
        Assert.Equal("01:02:03", ServerExportHelper.GetTimeOfDayString(3723, DisplayHourFormat.HourFormat24));
        // Twelve hours later, 13:02:03 reads as 01:02:03 PM on a 12-hour clock.
        Assert.Equal("01:02:03 PM", ServerExportHelper.GetTimeOfDayString(3723 + 12 * 3600, DisplayHourFormat.HourFormat12));
        Assert.Equal("", ServerExportHelper.GetTimeOfDayString(null, DisplayHourFormat.HourFormat24));
        // 5400 s is 1.5 h, written with two decimals and the given separator.
        Assert.Equal("1,50h", ServerExportHelper.GetTimespanString(5400, TimeSpanFormat.Decimal, ","));
        Assert.Equal("01:30", ServerExportHelper.GetTimespanFromHoursToString(1.5m, TimeSpanFormat.HoursMinutes, ","));
        var day = new DateTime(2026, 12, 14, 15, 0, 0);
        Assert.Equal("2026-12-14", ServerExportHelper.GetDateString(day, ExportDateTimeFormat.Iso));
        Assert.Equal("14.12.2026", ServerExportHelper.GetDateString(day, ExportDateTimeFormat.System, "dd.MM.yyyy"));
        // This is midnight UTC of the date; the 15:00 time of day is dropped.
        Assert.Equal("1797206400", ServerExportHelper.GetDateString(day, ExportDateTimeFormat.Unix));
        // The System format without a date pattern throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => ServerExportHelper.GetDateString(day, ExportDateTimeFormat.System));
    }

    [Fact]
    public async Task ExportWritesATableAsCsvToAStreamAndToAFile()
    {
        var settings = ExportDataSettings.Default with { CsvDelimiter = ";", CustomDecimalSeparator = "," };
        object[][] rows = [["a", 1.5], ["x;y", 2]];
        var service = new FileDataExportService();

        var result = await service.GetExportFileAsync(rows.ToAsyncEnumerable(), ExportType.Csv, settings, default);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "export.csv");
        await service.GetExportFileAsync(file, ExportType.Csv, settings, rows);

        // The field holding the delimiter is quoted, and 1.5 uses the comma separator. Every row
        // ends with a newline, the last one too.
        var expected = "a;1,5" + Environment.NewLine + "\"x;y\";2" + Environment.NewLine;
        Assert.Equal(expected, await new StreamReader(result.FileStream).ReadToEndAsync());
        Assert.Equal(expected, await File.ReadAllTextAsync(file));
    }

    [Fact]
    public void MailReportSettingsConvertBothWays()
    {
        Assert.Null(MailReportSettingsHelper.ToServerMailReportSettings(null));
        var report = MailReportSettingsHelper.ToServerMailReportSettings(new EmailReportSettings(1, null, 5, true, false, false, false, ["a@example.com"], [5], new TimeOnly(8, 0), "user", 2, "Overtime"));
        Assert.Equal((EmailReportRecipientType.User, MailReportType.Overtime, 5, true), (report!.RecipientType, report.MailReportType, report.UserId, report.IsDailySelected));

        var sent = new DateTime(2026, 1, 1);
        // Recipients come as one text, which is split on CRLF and LF, trimmed, and stripped of
        // empty entries, leaving two addresses.
        var (settings, state) = MailReportSettingsHelper.ToSaveFormat(new LegacyEmailReportWithStateDocument(3, 9, true, false, true, "a@example.com\r\n b@example.com \n", new TimeOnly(7, 0), sent, null, sent));
        Assert.Equal(new[] { "a@example.com", "b@example.com" }, settings.Recipients);
        Assert.Equal((9, false, true, true), (settings.TeamId, settings.IsDailySelected, settings.IsWeeklySelected, settings.IsYearlySelected));
        Assert.Equal(new EmailReportStateWithLegacySettings(3, sent, null, sent), state);
    }

    [Fact]
    public async Task LegacyServerSettingsAreReadAndUpdated()
    {
        var database = TestContainer.Create().Resolve<LegacyServerSettingsDatabase>();
        // An empty store gives null, not an empty settings object.
        Assert.Null(await database.GetAsync(default));

        await database.UpdateAsync(new ServerSettings { Values = { ["a"] = "1" } }, default);

        Assert.Equal("1", (await database.GetAsync(default))!.Values["a"]);
    }

    [Fact]
    public async Task TrialWebCatKeyComesFromTheFirstSynchronizationDate()
    {
        // Without a saved synchronization document there is no trial key.
        Assert.Null(await TestContainer.Create().Resolve<IWebCatApiKeyProvider>().GetApiKeyAsync());

        var container = TestContainer.Create();
        var documents = container.Resolve<DocumentDatabase>();
        documents.Configure(new DocumentConfiguration(typeof(ServerSettings), "documentDatabaseSynchronization", typeof(ServerSettings).GetProperty("Id")!));
        await documents.UpdateAsync(new ServerSettings(), default);

        var key = await container.Resolve<IWebCatApiKeyProvider>().GetApiKeyAsync();
        // The part before the dash is the Base64 of a 32-bit day number, counted like
        // DateOnly.DayNumber, for the UTC date.
        var dayNumber = BitConverter.ToInt32(Convert.FromBase64String(key!.Split('-')[0]));
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow).DayNumber, dayNumber);
        Assert.Equal(44, key.Split('-')[1].Length);
    }

    [Fact]
    public async Task CloudWebCatKeyIsReadAgainAfterASettingsChange()
    {
        var settings = new GlobalAppSettings(JObject.Parse("""{ "automaticCategoryAssignment": { "apiKey": "k1" } }"""));
        // The same provider instance must see the committed change; no new provider is created.
        using var provider = new CloudWebCatApiKeyProvider(settings, NullLogger<CloudWebCatApiKeyProvider>.Instance);
        Assert.Equal("k1", await provider.GetApiKeyAsync());

        using var updater = await settings.GetUpdaterForGlobalScopeAsync();
        updater.Set("automaticCategoryAssignment.apiKey", "k2");
        await updater.CommitAsync();

        Assert.Equal("k2", await provider.GetApiKeyAsync());
    }

    [Fact]
    public void HashesDecodingAndCipher()
    {
        Assert.Equal("kAHHuPzBC9QOgt10VAS/im==", LicenseKeyHashGenerator.GenerateHash("abc"));

        // Each character gives one byte here: A is 0, b is 1 with case ignored, and 7 is 31.
        Assert.Equal(new byte[] { 0, 1, 31 }, Base32Decoder.DecodeBase32("Ab7"));
        Assert.Null(Base32Decoder.DecodeBase32(null));
        // The character 1 is not in the Base32 alphabet.
        Assert.Throws<ArgumentException>(() => Base32Decoder.DecodeBase32("1"));

        TestKeys.EnsureLoaded();
        var cipher = new Cipher();
        Assert.Equal("value", cipher.Decrypt(cipher.Encrypt("value")));
        Assert.Equal("value", cipher.DecryptOrNull(cipher.Encrypt("value")));
        // Input that Encrypt did not produce gives null instead of throwing.
        Assert.Null(cipher.DecryptOrNull(Convert.ToBase64String(new byte[5])));
    }
}
