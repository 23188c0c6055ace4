/*
 * Formats nullable time and date values as export strings, and returns an empty string for every
 * null input. A time of day is formatted from a count of seconds as a 24-hour or 12-hour clock.
 * Durations given in seconds or in hours are first converted to TimeSpanSeconds and then formatted
 * either as hh:mm or as decimal hours. Dates are reduced to a DateOnly and written as ISO, as a
 * caller-supplied display format, or as a Unix timestamp.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.Formatting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.DataExport
{
    public static class ServerExportHelper
    {
        public static string GetTimeOfDayString(int? value, DisplayHourFormat format)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            // TimeOnly.FromTimeSpan throws for negative values or for values of a full day or
            // more, so the value must be below 86400 seconds.
            var time = TimeOnly.FromTimeSpan((TimeSpan)TimeSpanSeconds.FromSeconds(value.Value));

            // For 46800 seconds, "R" gives 13:00:00, while the 12-hour pattern gives 01:00:00 PM.
            return time.ToString(format == DisplayHourFormat.HourFormat24 ? "R" : "hh:mm:ss tt", CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// A null second count becomes a null duration and therefore an empty string.
        /// </summary>
        public static string GetTimespanString(int? seconds, TimeSpanFormat format, string decimalSeparator)
        {
            var time = seconds.HasValue
                    ? (TimeSpanSeconds?)TimeSpanSeconds.FromSeconds(seconds.Value)
                    : null;

            return GetTimespanString(time, format, decimalSeparator);
        }

        /// <summary>
        /// The value is in hours and goes through double; for example, 1.25 formats as 01:15 in
        /// clock form.
        /// </summary>
        public static string GetTimespanFromHoursToString(decimal? value, TimeSpanFormat format, string decimalSeparator)
        {
            var time = value.HasValue
                    ? (TimeSpanSeconds?)TimeSpanSeconds.FromHours((double)value.Value)
                    : null;

            return GetTimespanString(time, format, decimalSeparator);
        }

        public static string GetTimespanString(TimeSpanSeconds? time, TimeSpanFormat format, string decimalSeparator)
        {
            if (!time.HasValue)
            {
                return string.Empty;
            }

            // In the hh\:mm pattern, hh is the hours component of the TimeSpan, so whole days and
            // seconds are dropped; 26 hours formats as 02:00.
            if (format != TimeSpanFormat.Decimal)
            {
                return ((TimeSpan)time.Value).ToString(@"hh\:mm");
            }

            // "F" uses two decimals in the invariant culture; 1.5 hours gives "1.50", which
            // becomes "1,50h" when the separator is a comma.
            return time.Value.TotalHours.ToString("F", CultureInfo.InvariantCulture)
                       .Replace(".", decimalSeparator) + "h";
        }

        public static string GetDateString(DateTime? value, ExportDateTimeFormat format, string displayFormat = null)
        {
            // Only the year, month and day are kept; the time of day and the DateTimeKind are
            // discarded.
            DateOnly? dateOnly = value == null
                    ? null
                    : new DateOnly(value.Value.Year, value.Value.Month, value.Value.Day);

            return GetDateOnlyString(dateOnly, format, displayFormat);
        }

        public static string GetDateOnlyString(DateOnly? value, ExportDateTimeFormat format, string displayFormat = null)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            // ISO "O" writes a DateOnly as yyyy-MM-dd. System is valid only together with a
            // display format; with a null display format it falls through to the default arm and
            // throws.
            return format switch
            {
                    ExportDateTimeFormat.Iso => value.Value.ToString("O", CultureInfo.InvariantCulture),
                    ExportDateTimeFormat.System when displayFormat != null => value.Value.ToString(
                            displayFormat,
                            CultureInfo.InvariantCulture),
                    ExportDateTimeFormat.Unix => ExportValueFormatHelper.ToUnixTimestamp(value.Value)
                            .ToString(CultureInfo.InvariantCulture),
                    _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
            };
        }
    }

}
