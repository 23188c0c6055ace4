using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Configures every document type in the store named by the settings, SQLite by default.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    public static string DefaultProviderName { get; set; }

    private readonly IGlobalAppSettingsSnapshot _settings;
    private readonly IEnumerable<IDocumentDatabase> _documentDatabases;

    public StorageConfigurationStartupService(IGlobalAppSettingsSnapshot settings, IEnumerable<IDocumentDatabase> documentDatabases)
    {
        _settings = settings;
        _documentDatabases = documentDatabases;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var providerName = _settings.Get<string>("database.provider") ?? DefaultProviderName;
        if (providerName != "SQLite")
            throw new NotSupportedException("Storage provider " + providerName + " is not supported.");

        foreach (var documentDatabase in _documentDatabases)
            documentDatabase.Configure();

        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
