using Autofac;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Registers the start, the store and the web parts.
/// </summary>
public class ServerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AspNetCoreWebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StartupServicesStateAccessor>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ServerDatabaseInitializationService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<PrimaryTeamsStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<SettingsScopeDatabase>().As<IDocumentDatabase>().AsSelf().SingleInstance();
        builder.RegisterType<RequestTypeCache>().SingleInstance();
        builder.RegisterType<UrlHelper>();
        builder.RegisterType<LicenseDataProvider>().SingleInstance();
        builder.RegisterType<LegacyServerSettingsDatabase>().As<IDocumentDatabase>().AsSelf().SingleInstance();
        builder.RegisterType<FileDataExportService>().SingleInstance();
    }
}
