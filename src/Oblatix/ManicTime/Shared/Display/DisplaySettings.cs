using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Display;

public enum DisplayHourFormat
{
    HourFormat24,
    HourFormat12,
}

public enum TimeSpanFormat
{
    HoursMinutes,
    Decimal,
}

/// <summary>
/// How the UI shows numbers, hours and dates; exports follow it.
/// </summary>
public static class DisplaySettingsExtensions
{
    /// <summary>
    /// Falls back to "." when the setting is missing.
    /// </summary>
    public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("display.decimalSeparator") ?? ".";

    public static DisplayHourFormat GetDisplayHourFormat(this IGlobalAppSettingsSnapshot settings) => settings.Get<DisplayHourFormat?>("display.hourFormat") ?? DisplayHourFormat.HourFormat24;

    /// <summary>
    /// No fallback: returns null when the setting is missing.
    /// </summary>
    public static string GetDisplayDateFormat(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("display.dateFormat");
}
