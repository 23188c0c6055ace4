namespace Oblatix.ManicTime.Shared.DataExport.Formatting;

public static class ExportValueFormatHelper
{
    /// <summary>
    /// Seconds from 1970-01-01 to the start of the day.
    /// </summary>
    public static long ToUnixTimestamp(DateOnly date) => new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds();
}
