namespace Oblatix.ManicTime.Shared.TimeUnits;

/// <summary>
/// Times are kept as the clock shows them, without a zone.
/// </summary>
public static class ManicTimeDateTimeExtensions
{
    public static DateTime ToManicTimeDateTime(this DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Unspecified);

    public static DateTime ToManicTimeDateTime(this DateTimeOffset time) => time.DateTime.ToManicTimeDateTime();
}
