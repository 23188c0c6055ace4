using System.Reflection;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Runs ASP.NET Core with the given startup class on the settings' URL.
/// </summary>
public class AspNetCoreWebHost : IWebHost, IDisposable
{
    private Microsoft.AspNetCore.Hosting.IWebHost _host;

    public AspNetCoreWebHost(IGlobalAppSettingsSnapshot settings)
    {
        // The URL is read once here. Later setting changes do not move a running host.
        Url = settings.Url();
    }

    public string Url { get; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // The assemblies are added before Build, so they are already present when the startup
        // class runs.
        Startup.ApplicationParts.AddRange(additionalControllerAssemblies);

        _host = WebHost.CreateDefaultBuilder()
            .UseContentRoot(Paths.ApplicationDir)
            .UseUrls(Url)
            .ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
            .UseStartup<TStartup>()
            .Build();
    }

    /// <summary>
    /// Initialize must run first. Until then _host is null.
    /// </summary>
    public bool Start()
    {
        _host.Start();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // Waits up to 30 seconds for a graceful shutdown and blocks the calling thread until it
        // ends.
        _host.StopAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The null check lets a host that was never initialized be disposed without error.
    /// </summary>
    public void Dispose() => _host?.Dispose();
}
