namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A duration in whole seconds.
/// </summary>
public readonly record struct TimeSpanSeconds(long Seconds)
{
    public static TimeSpanSeconds FromSeconds(long seconds) => new(seconds);

    public static TimeSpanSeconds FromHours(double hours) => new((long)Math.Round(hours * 3600));

    public double TotalHours => Seconds / 3600.0;

    public static explicit operator TimeSpan(TimeSpanSeconds value) => TimeSpan.FromSeconds(value.Seconds);
}
