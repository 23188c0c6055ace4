/*
 * Builds absolute API links for the server's resources. Each public method passes a path under
 * /api to CreateUri. CreateUri asks the injected UrlHelper for the absolute form and appends a
 * query template of name={name} placeholders. The few methods that take query values then fill
 * those placeholders with string Replace. Path segments such as environment IDs and timeline keys
 * are inserted as given.
 */
using System.Xml;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Links;

public class Uris : IUris
{
	private readonly UrlHelper _urlHelper;

	public Uris(UrlHelper urlHelper)
	{
		_urlHelper = urlHelper;
	}

	public string Home() =>
		CreateUri("");

	public string Timelines() =>
		CreateUri("timelines");

	public string Token() =>
		CreateUri("token");

	public string Environments() =>
		CreateUri("environments");

	public string Environment(string environmentId) =>
		CreateUri($"environments/{environmentId}");

	public string Screenshots() =>
		CreateUri("screenshots");

	public string ScreenshotsEnvironment(string environmentId) =>
		CreateUri($"screenshots/{environmentId}");

	public string ScreenshotsByQuery(string environmentId) =>
		CreateUri($"screenshots/{environmentId}/byquery");

	public string ListScreenshots(string environmentId) =>
		CreateUri($"screenshots/{environmentId}/list");

	/// <summary>
	/// The template ends in ?updatedAfterTimestamp={updatedAfterTimestamp}, and Replace swaps the
	/// placeholder for the given text, so the value lands in the query unchanged.
	/// </summary>
	public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp) =>
		CreateUri($"screenshots/{environmentId}/list", "updatedAfterTimestamp")
			.Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);

	public string Screenshot(string environmentId, string fileName) =>
		CreateUri($"screenshots/{environmentId}/{fileName}");

	public string GenerateScreenshotThumbnails(string environmentId) =>
		CreateUri($"screenshots/{environmentId}/generateThumbnails");

	public string Timeline(string timelineKey) =>
		CreateUri($"timelines/{timelineKey}");

	public string TimelineChanges(string timelineKey) =>
		CreateUri($"timelines/{timelineKey}/changes");

	public string TimelineActivities(string timelineKey) =>
		CreateUri($"timelines/{timelineKey}/activities");

	public string TimelineActivityUpdates(string timelineKey) =>
		CreateUri($"timelines/{timelineKey}/activityupdates");

	public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence? updatedAfterTimestamp)
	{
		// Without a timestamp the link carries only the from and to times.
		string uri = updatedAfterTimestamp is null
			? CreateUri($"timelines/{timelineKey}/activities", "fromTime", "toTime")
			: CreateUri($"timelines/{timelineKey}/activities", "fromTime", "toTime", "updatedAfterTimestamp");

		// XmlConvert in Unspecified mode writes the times as ISO 8601-style text with no offset or
		// Z suffix, whatever the DateTime's Kind. When the timestamp is null the template has no
		// updatedAfterTimestamp placeholder, so the last Replace finds nothing and the empty
		// fallback only keeps the argument non-null.
		return uri
			.Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
			.Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
			.Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
	}

	public string TimelineProperties(string timelineKey) =>
		CreateUri($"timelines/{timelineKey}/properties");

	public string TagCombinationList() =>
		CreateUri("tagcombinationlist");

	public string ClientState() =>
		CreateUri("clientState");

	public string ClientSettings() =>
		CreateUri("clientSettings");

	public string AvailableTagcombinationList() =>
		CreateUri("availabletagcombinationlist");

	/// <summary>
	/// Every link goes through here. For url "timelines" and no names, the result is the absolute
	/// form of /api/timelines with no query string.
	/// </summary>
	private string CreateUri(string url, params string[] parameterNames) =>
		_urlHelper.GetAbsoluteUrl($"/api/{url}") + CreateParameters(parameterNames);

	private static string CreateParameters(string[] parameterNames)
	{
		// A params array is empty when callers pass no names; it is null only if a caller passes
		// null explicitly.
		if (parameterNames == null || parameterNames.Length == 0)
		{
			return string.Empty;
		}

		// Triple braces emit a literal placeholder. Names fromTime and toTime give
		// ?fromTime={fromTime}&toTime={toTime}, which the callers then fill with Replace.
		return $"?{string.Join("&", parameterNames.Select(parameterName => $"{parameterName}={{{parameterName}}}").ToArray())}";
	}
}
