using System.Globalization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Typed reads of the shipped settings keys; relative folders are taken from the program's folder.
/// </summary>
public static class GlobalAppSettingsSnapshotExtensions
{
    /// <summary>
    /// A relative path is resolved against the program folder, and an absolute path is kept. For
    /// example, "data" becomes the "data" folder inside ApplicationDir.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => FullPath(snapshot.Get<string>("dataDir"));

    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => FullPath(snapshot.Get<string>("logsDir"));

    public static string Url(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("web.url");

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authentication.type");

    /// <summary>
    /// The comparison is exact and case-sensitive.
    /// </summary>
    public static bool ManicTimeAuthenticationEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.AuthenticationType() == "ManicTime";

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot)
    {
        var value = snapshot.Get<string>("minActivityDate");
        // A null or empty value means no minimum. Anything other than yyyy-MM-dd throws
        // FormatException.
        return string.IsNullOrEmpty(value) ? null : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string FullPath(string path) => Path.GetFullPath(Path.Combine(Paths.ApplicationDir, path));
}
