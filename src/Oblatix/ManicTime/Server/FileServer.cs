using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Where the server's own static files (plugins) are served from.
/// </summary>
public static class FileServer
{
    public static string PluginsDir { get; private set; }

    public static void Initialize(GlobalAppSettings settings)
        => PluginsDir = Path.Combine(Paths.ApplicationDir, settings.GetSnapshot().Get<string>("web.pluginsDir") ?? "Plugins");
}
