using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots kept on local disk, a folder a user under the screenshots folder.
/// </summary>
public class ScreenshotsDiagnosticsService(IGlobalAppSettingsSnapshot settings)
{
    public string ScreenshotsDir => settings.GetScreenshotsSettings().Dir ?? Path.Combine(settings.DataDir(), "Screenshots");

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var userDir = Path.Combine(ScreenshotsDir, userId);
        if (Directory.Exists(userDir))
            Directory.Delete(userDir, true);
        return Task.CompletedTask;
    }
}
