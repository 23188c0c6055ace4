/*
 * Holds whether expected work hours apply and how many.
 */
namespace Oblatix.ManicTime.Server.Settings;

public record ExpectedWorkHoursSettings(bool Enabled, double Hours);
