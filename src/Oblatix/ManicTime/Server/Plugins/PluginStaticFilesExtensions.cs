using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.ManicTime.Server.Plugins;

public static class PluginStaticFilesExtensions
{
    /// <summary>
    /// Serves the plugins folder's files, when there is one.
    /// </summary>
    public static IApplicationBuilder UsePluginStaticFiles(this IApplicationBuilder app)
        => Directory.Exists(FileServer.PluginsDir)
            ? app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(FileServer.PluginsDir) })
            : app;
}
