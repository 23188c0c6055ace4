/*
 * Decides, for each HTTP request, whether it should be logged in detail. Create turns
 * RequestLoggingSettings into lookup sets and parsed path patterns, and keeps null for any filter
 * the settings leave out. IsMatch first requires that debug logging is enabled, or that log-all
 * mode is on and the request has an X-Request-ID header. After that, every non-null filter must
 * accept the request, while null filters accept everything.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Logging;

public class RequestMatcher
{
	/// <summary>
	/// This is called on every request rather than read once, so a change in the debug log level
	/// takes effect without rebuilding the matcher.
	/// </summary>
	private readonly Func<bool> _debugLogEnabled;
	private readonly IReadOnlySet<IPAddress> _addresses;
	private readonly IReadOnlySet<string> _deviceNames;
	private readonly IReadOnlySet<string> _environmentIds;
	private readonly bool _logAllDebugRequests;
	private readonly RequestMatcherPath[] _paths;

	public RequestMatcher(
		Func<bool> debugLogEnabled,
		bool logAllDebugRequests,
		IReadOnlySet<IPAddress> addresses,
		IReadOnlySet<string> deviceNames,
		IReadOnlySet<string> environmentIds,
		RequestMatcherPath[] paths)
	{
		_debugLogEnabled = debugLogEnabled;
		_logAllDebugRequests = logAllDebugRequests;
		_addresses = addresses;
		_deviceNames = deviceNames;
		_environmentIds = environmentIds;
		_paths = paths;
	}

	public static RequestMatcher Create(Func<bool> debugLogEnabled, RequestLoggingSettings requestLoggingSettings, ILogger<RequestMatcher> logger)
	{
		// Invalid entries are logged and dropped. If every entry is invalid, the set is empty but
		// not null, so the address filter then rejects all requests.
		IEnumerable<IPAddress> ParseAddresses(IEnumerable<string> settingsAddresses)
		{
			foreach (string address in settingsAddresses)
			{
				if (IPAddress.TryParse(address, out IPAddress? parsedAddress))
				{
					yield return parsedAddress;
				}
				else
				{
					logger.LogWarning("Invalid IP address {address}. It will be ignored", address);
				}
			}
		}

		HashSet<IPAddress> addresses = requestLoggingSettings.Addresses is null
			? null
			: ParseAddresses(requestLoggingSettings.Addresses).ToHashSet();

		// Default string hashing is ordinal and case-sensitive, so header values must match the
		// configured names exactly.
		HashSet<string> deviceNames = requestLoggingSettings.DeviceNames?
			.ToHashSet();

		HashSet<string> environmentIds = requestLoggingSettings.EnvironmentIds?
			.ToHashSet();

		RequestMatcherPath[] paths = requestLoggingSettings.Paths?
			.Select(RequestMatcherPath.Parse)
			.ToArray();

		return new RequestMatcher(
			debugLogEnabled,
			requestLoggingSettings.LogAllDebugRequests,
			addresses,
			deviceNames,
			environmentIds,
			paths);
	}

	public bool IsMatch(HttpContext context)
	{
		// Example: with debug logging off and LogAllDebugRequests true, only requests that carry
		// X-Request-ID get past this gate.
		if (
			!(
				_debugLogEnabled()
				|| (
					_logAllDebugRequests
					&& context.Request.Headers.ContainsKey("X-Request-ID")
				)
			)
		)
		{
			return false;
		}

		// When an address filter is configured, a request with no known remote address fails it.
		if (
			_addresses is not null
			&& (
				context.Connection.RemoteIpAddress is null
				|| !_addresses.Contains(context.Connection.RemoteIpAddress)
			)
		)
		{
			return false;
		}

		// Trailing slashes are trimmed, so /api/timelines/ and /api/timelines are treated the same
		// against patterns, which Parse trims in the same way.
		string requestPath = ((string) context.Request.Path).TrimEnd('/');
		if (_paths is not null && !_paths.Any(path => path.Matches(requestPath)))
		{
			return false;
		}

		// StringValues.ToString joins repeated header values with commas, so a header sent twice
		// will not match a single configured name.
		if (
			_deviceNames is not null
			&& (
				!context.Request.Headers.TryGetValue("ManicTime-Env-DeviceSystemName", out StringValues deviceNames)
				|| !_deviceNames.Contains(deviceNames.ToString())
			)
		)
		{
			return false;
		}

		if (
			_environmentIds is not null
			&& (
				!context.Request.Headers.TryGetValue("ManicTime-Env-EnvironmentId", out StringValues environmentIds)
				|| !_environmentIds.Contains(environmentIds.ToString())
			)
		)
		{
			return false;
		}

		return true;
	}
}
