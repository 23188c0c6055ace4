/*
 * Runs the server's web host lifecycle. Initialize prepares the working directory, platform
 * helpers and the data and log folders, then builds the service container and sets up the web
 * host, optionally starting it. After a successful start, the startup services begin in the
 * background. Stop runs these steps in order: stop the host, dispose it, stop the startup
 * services, then stop the profiler. Each step is isolated, so one failure does not skip the rest.
 * WebHostService connects these calls to Windows service start and stop. Stop never clears the
 * service provider, so an instance can be initialized only once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly FileLoggerWriter _fileLoggerWriter;
        /// <summary>
        /// Set only by Initialize. A non-null value marks the instance as already initialized.
        /// </summary>
        private IServiceProvider _serviceProvider;
        private readonly Func<TimeSpan> _getAppTime;
        private IWebHost _webHost;
        private StartupServiceController _startupServiceController;

        public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _fileLoggerWriter = fileLoggerWriter;
            _getAppTime = getAppTime;
        }

        public void Stop(string reason)
        {
            try {
                using (Profiler.NewTask("WebHostController.Stop")) {
                    ExecuteAndLogError(() => {
                        if (_webHost == null)
                            ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");

                        // The null-conditional call lets Stop run before Initialize or after a
                        // previous Stop has cleared the host.
                        _webHost?.Stop(reason);
                    });

                    ExecuteAndLogError(() => {
                        // The host is disposed and cleared only if it implements IDisposable.
                        // Otherwise the reference is kept.
                        if (_webHost is IDisposable disposable) {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });

                    ExecuteAndLogError(() => {
                        // The services get a one-minute stop budget, while waiting on the returned
                        // task is cancelled after three minutes. If the wait is cancelled it
                        // throws, and ExecuteAndLogError logs that. With no controller, the
                        // null-conditional chain skips the Wait as well.
                        using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
                            _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                    });
                }

                // This runs after the profiler task scope has been disposed, so the Stop task is
                // closed before profiling ends.
                ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
            }
            finally {
                // The stopped notice is printed even if creating or disposing the profiler task
                // throws, since the other steps catch their own errors.
                ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        /// <summary>
        /// Runs one shutdown step and logs any exception instead of letting it stop the steps after
        /// it.
        /// </summary>
        private void ExecuteAndLogError(Action action)
        {
            try {
                action();
            }
            catch (Exception e) {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// Returns the host URL once the server has started. It returns null when start is false or
        /// Start reports failure, and throws if the instance was already initialized.
        /// </summary>
        public string Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
            where TStartup : class
        {
            if (_serviceProvider != null)
                throw new InvalidOperationException("Already initialized.");

            // Relative paths used afterwards resolve against the main assembly's folder, not the
            // folder the process was launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                WindowsServiceHelper.Initialize(_appSettings);

            FileServer.Initialize(_appSettings);

            // A single snapshot is read here, so the folders created below and the minimum
            // activity date logged in finally come from the same settings.
            IGlobalAppSettingsSnapshot appSettingsSnapshot = _appSettings.GetSnapshot();

            EnsureDirectoryExists(appSettingsSnapshot.DataDir());
            EnsureDirectoryExists(appSettingsSnapshot.LogsDir());

            try {
                Console.WriteLine("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");

                // These default provider names are set before the container is built.
                StorageConfigurationStartupService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                var autofacConfigurator = AutofacConfiguratorFactory.Create(_appSettings, startupArguments);

                _serviceProvider = autofacConfigurator.Configure();
                _webHost = _serviceProvider.GetRequiredService<IWebHost>();

                _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

                _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();

                // Because of short-circuit evaluation, Start is not called when start is false.
                if (!start || !_webHost.Start())
                    return null;

                // The services start without being awaited, so the URL is returned at once. A
                // fault is seen only by the continuation, which logs it.
                _startupServiceController.StartAllServicesAsync(CancellationToken.None)
                    .ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

                return _webHost.Url;
            }
            finally {
                // This block logs the environment details on every exit, including a null return
                // and an exception.
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                DateTime? minActivityDate = appSettingsSnapshot.MinActivityDate();

                // The date is written in a fixed year-month-day form that does not depend on the
                // current culture.
                if (minActivityDate.HasValue)
                    ApplicationLog.WriteInfo(
                        "Minimum activity date: {0}",
                        minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        public void Shutdown()
            => ApplicationLog.WriteInfo(new ApplicationStopLogEntry());


        /// <summary>
        /// Creates the folder only when it is missing and reports the creation on the console.
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        private static void EnsureDirectoryExists(string path)
        {
            if (Directory.Exists(path))
                return;

            Console.WriteLine("Creating directory: {0}", path);
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Windows service wrapper that forwards the service start and stop commands to a
    /// WebHostController.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        /// <summary>
        /// Initialization runs on the thread pool, so OnStart returns at once. The task is not
        /// awaited, and its exceptions are logged inside it.
        /// </summary>
        protected override void OnStart(string[] args)
            => Task.Run(() => {
                try {
                    // No extra controller assemblies are passed, and the host is asked to start.
                    _webHostController.Initialize<Startup>(ServerStartupArguments.Parse(args), [], true);
                }
                catch (Exception ex) {
                    LogError(ex);
                }
            });

        protected override void OnStop()
        {
            try {
                _cancellationTokenSource.Cancel();
                // Stop logs its own step failures. The catch here covers anything that still
                // escapes.
                _webHostController.Stop("Windows service stop command received");
            }
            catch (Exception ex) {
                LogError(ex);
            }
        }

        /// <summary>
        /// Even a failure to log is swallowed, so the service's start and stop handlers never throw
        /// from their error path.
        /// </summary>
        private void LogError(Exception ex)
        {
            try {
                ApplicationLog.WriteError(ex);
            }
            catch (Exception) {
            }
        }
    }
}
