/*
 * Holds the request-logging filters. A null array leaves that filter unapplied, and Default has
 * every filter null.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Logging;

public record RequestLoggingSettings(
	bool LogAllDebugRequests,
	string[] Addresses,
	string[] DeviceNames,
	string[] EnvironmentIds,
	string[] Paths)
{
	public static RequestLoggingSettings Default { get; } = new(false, null, null, null, null);

	/// <summary>
	/// Compares contents instead of using the record's generated Equals, which would compare the
	/// array fields by reference. Each pair of arrays goes to NullableSequenceEqual.
	/// </summary>
	public bool AreEqualTo(RequestLoggingSettings other) =>
		ReferenceEquals(this, other)
		|| (
			LogAllDebugRequests == other.LogAllDebugRequests
			&& Addresses.NullableSequenceEqual(other.Addresses)
			&& DeviceNames.NullableSequenceEqual(other.DeviceNames)
			&& EnvironmentIds.NullableSequenceEqual(other.EnvironmentIds)
			&& Paths.NullableSequenceEqual(other.Paths)
		);
}
