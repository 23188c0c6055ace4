/*
 * Matches request paths by exact value, or by prefix for patterns that end in *.
 */
namespace Oblatix.ManicTime.Server.Logging;

public record RequestMatcherPath(string Path, string? StartsWithPath)
{
	public static RequestMatcherPath Parse(string path) =>
		path.EndsWith('*')
			? new RequestMatcherPath(path[..^1].TrimEnd('/'), path[..^1])
			: new RequestMatcherPath(path.TrimEnd('/'), null);

	public bool Matches(string path) =>
		Path == path
		|| (StartsWithPath is not null && path.StartsWith(StartsWithPath));
}
