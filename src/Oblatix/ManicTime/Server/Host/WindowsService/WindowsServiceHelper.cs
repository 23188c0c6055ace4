using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = "TimeTrackingServer";

    /// <summary>
    /// Keeps the current name when the setting is missing.
    /// </summary>
    public static void Initialize(GlobalAppSettings settings)
        => ServiceName = settings.GetSnapshot().Get<string>("windowsService.name") ?? ServiceName;
}
