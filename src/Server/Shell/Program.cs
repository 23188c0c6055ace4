using System.Diagnostics;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    public const string SettingsFileName = "ServerSettings.json";

    public static void Main(string[] args)
    {
        var appTime = Stopwatch.StartNew();
        var settings = GlobalAppSettings.Load(Path.Combine(Paths.ApplicationDir, SettingsFileName));
        var snapshot = settings.GetSnapshot();

        // Must run before the keys load, because KeyMaterialLoader reads its text from
        // StringTable.
        StringTable.Initialize(snapshot.DataDir());
        KeyMaterialLoader.LoadKey();
        KeyMaterialLoader.LoadIv();

        var fileLoggerWriter = new FileLoggerWriter(snapshot.LogsDir());
        ApplicationLog.Writer = fileLoggerWriter;

        var stopReason = new TaskCompletionSource<string>();
        // Setting Cancel keeps the runtime from terminating the process, so Main can stop the
        // controller. TrySetResult keeps only the first signal.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopReason.TrySetResult("SIGTERM"); });
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopReason.TrySetResult("Ctrl+C"); });

        var controller = new WebHostController(settings, fileLoggerWriter, () => appTime.Elapsed);
        var url = controller.Initialize<Startup>(ServerStartupArguments.Parse(args), [], true);
        ConsoleWriter.Info("Listening on " + url);

        // Blocks the main thread until SIGTERM or Ctrl+C arrives.
        controller.Stop(stopReason.Task.GetAwaiter().GetResult());
        controller.Shutdown();
    }
}
