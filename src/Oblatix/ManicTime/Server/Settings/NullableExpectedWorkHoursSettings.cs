namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Hours may be null when no value is stored.
/// </summary>
public record NullableExpectedWorkHoursSettings(bool Enabled, double? Hours);
