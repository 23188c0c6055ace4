using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// The email reports and their send states, kept in the settings; states are stored in UTC.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    private const string ReportsKey = "emailReporting.reports";
    private const string StatesKey = "emailReporting.states";

    public static TimeZoneInfo GetTimeZoneInfoOrLocal(this IGlobalAppSettingsSnapshot settings)
    {
        var id = settings.Get<string>("timeZone");
        return string.IsNullOrEmpty(id) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(id);
    }

    public static EmailReportSettings[] GetEmailReportingReports(IGlobalAppSettingsSnapshot settings)
        => settings.Get<EmailReportSettings[]>(ReportsKey) ?? [];

    public static void SetEmailReportingReports(IGlobalAppSettingsUpdater updater, EmailReportSettings[] reports)
        => updater.Set(ReportsKey, reports);

    public static EmailReportStateWithLegacySettings[] GetEmailReportingStateReports(IGlobalAppSettingsSnapshot settings, TimeZoneInfo timeZone)
        => (settings.Get<EmailReportStateWithLegacySettings[]>(StatesKey) ?? [])
            .Select(s => Convert(s, t => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(t, DateTimeKind.Utc), timeZone)))
            .ToArray();

    public static void SetEmailReportingStateReports(IGlobalAppSettingsUpdater updater, EmailReportStateWithLegacySettings[] states, TimeZoneInfo timeZone)
        => updater.Set(StatesKey, states.Select(s => Convert(s, t => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(t, DateTimeKind.Unspecified), timeZone))).ToArray());

    private static EmailReportStateWithLegacySettings Convert(EmailReportStateWithLegacySettings state, Func<DateTime, DateTime> convert)
        => state with
        {
            MonthlyLastSend = state.MonthlyLastSend is { } monthly ? convert(monthly) : null,
            WeeklyLastSend = state.WeeklyLastSend is { } weekly ? convert(weekly) : null,
            YearlyLastSend = state.YearlyLastSend is { } yearly ? convert(yearly) : null,
        };
}
