using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// A null Dir is the default folder, a null StorageProviderName the default storage.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, string StorageProviderName, int? KeepDays, bool GenerateThumbnails);

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings)
        => settings.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, true);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings)
        => updater.Set(Key, screenshotsSettings);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
        => updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });
}
