using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Shared.DataExport;

public enum ExportType
{
    Csv,
}

public enum ExportDateTimeFormat
{
    Iso,
    System,
    Unix,
}

public record ExportDataSettings(
    ExportDateTimeFormat DateTimeFormatType,
    string CsvDelimiter,
    string CustomDecimalSeparator,
    DisplayHourFormat DisplayHourFormat,
    string CustomSystemDateFormat)
{
    /// <summary>
    /// ISO dates, comma delimiter, dot decimal separator, 24-hour clock and no custom date format.
    /// </summary>
    public static ExportDataSettings Default { get; } = new(ExportDateTimeFormat.Iso, ",", ".", DisplayHourFormat.HourFormat24, null);
}

public static class ExportSettingsExtensions
{
    /// <summary>
    /// A missing or null value falls back to Iso.
    /// </summary>
    public static ExportDateTimeFormat GetExportDateTimeFormat(this IGlobalAppSettingsSnapshot settings) => settings.Get<ExportDateTimeFormat?>("export.dateTimeFormat") ?? ExportDateTimeFormat.Iso;

    public static string GetExportCsvDelimiter(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("export.csvDelimiter") ?? ",";
}
