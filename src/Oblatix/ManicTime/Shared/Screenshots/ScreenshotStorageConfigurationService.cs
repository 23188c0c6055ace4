namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// Where screenshots are kept when the settings name no storage.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
