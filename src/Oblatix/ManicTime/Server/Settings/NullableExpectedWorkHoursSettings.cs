namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Hours may be null when no value is stored.
/// </summary>
public record NullableExpectedWorkHoursSettings(bool Enabled, double? Hours)
{
    /// <summary>
    /// No expected hours set.
    /// </summary>
    public NullableExpectedWorkHoursSettings()
        : this(false, null)
    {
    }
}
