using Microsoft.AspNetCore.Builder;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.PathBaseHandling;

public static class PathBaseHandlingExtensions
{
    /// <summary>
    /// Serves the server under the path base that the settings name, if any.
    /// </summary>
    public static IApplicationBuilder UsePathBaseHandling(this IApplicationBuilder app, IGlobalAppSettingsSnapshot settings)
    {
        var pathBase = settings.Get<string>("web.pathBase");
        return string.IsNullOrEmpty(pathBase) ? app : app.UsePathBase(pathBase);
    }
}
