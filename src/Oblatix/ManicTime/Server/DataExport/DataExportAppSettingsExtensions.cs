/*
 * Builds export settings by starting from ExportDataSettings.Default and overriding the date-time
 * format, CSV delimiter, decimal separator, hour format and date format with values from the
 * global settings snapshot; every other member keeps its default value.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Server.DataExport
{
    public static class DataExportAppSettingsExtensions
    {
        public static ExportDataSettings GetExportSettings(this IGlobalAppSettingsSnapshot snapshot)
        {
            // The with expression produces a copy, so ExportDataSettings.Default itself is left
            // unchanged.
            return ExportDataSettings.Default with
            {
                    DateTimeFormatType = snapshot.GetExportDateTimeFormat(),
                    CsvDelimiter = snapshot.GetExportCsvDelimiter(),
                    CustomDecimalSeparator = snapshot.GetDisplayDecimalSeparator(),
                    DisplayHourFormat = snapshot.GetDisplayHourFormat(),
                    CustomSystemDateFormat = snapshot.GetDisplayDateFormat()
            };
        }
    }
}
