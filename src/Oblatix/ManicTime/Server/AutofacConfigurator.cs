using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.Database.Logging;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings settings, ServerStartupArguments startupArguments) => new(settings, startupArguments);
}

/// <summary>
/// Builds the container: the settings, the store, every module of the program.
/// </summary>
public class AutofacConfigurator
{
    private readonly GlobalAppSettings _settings;
    private readonly ServerStartupArguments _startupArguments;

    public AutofacConfigurator(GlobalAppSettings settings, ServerStartupArguments startupArguments)
    {
        _settings = settings;
        _startupArguments = startupArguments;
    }

    public IServiceProvider Configure()
    {
        // This snapshot is taken before the database store is attached, so the logging level and
        // data folder come from the settings available then.
        var snapshot = _settings.GetSnapshot();

        if (_startupArguments.JsonConsole)
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();

        var commandLogLevel = snapshot.Get<DatabaseCommandLoggingLevel>("logging.databaseCommands");
        if (commandLogLevel != DatabaseCommandLoggingLevel.None)
            DatabaseCommandLog.Enable(Path.Combine(snapshot.LogsDir(), "DatabaseCommands.log"), commandLogLevel);

        var documentDatabase = new DocumentDatabase(Path.Combine(snapshot.DataDir(), "Server.db"));
        // Blocks until the settings store is in use, so later snapshots see the stored settings.
        _settings.UseStoreAsync(new SettingsScopeDatabase(documentDatabase), CancellationToken.None).GetAwaiter().GetResult();

        var builder = new ContainerBuilder();
        builder.RegisterInstance(_settings);
        // This is not a single instance: each resolve takes a fresh snapshot, so settings changes
        // reach later consumers.
        builder.Register(_ => _settings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(_startupArguments);
        builder.RegisterInstance(documentDatabase);
        builder.RegisterAssemblyModules(typeof(AutofacConfigurator).Assembly);
        builder.RegisterPrimaryTeams();
        builder.RegisterActiveDirectory();

        var container = builder.Build();
        // The built container is also published through Startup.Container.
        Startup.Container = container;
        return new AutofacServiceProvider(container);
    }
}
