using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class SettingsScopeDocument
{
    public int Id { get; set; }
    public string Scope { get; set; }
    public string Json { get; set; }
}

/// <summary>
/// Keeps each stored settings scope as one document.
/// </summary>
public class SettingsScopeDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public SettingsScopeDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    void IDocumentDatabase.Configure() => _documentDatabase.Configure(DocumentConfiguration.Create<SettingsScopeDocument>());

    public async Task<SettingsScopeDocument[]> GetAllAsync(CancellationToken cancellationToken)
        => await _documentDatabase.GetAsync<SettingsScopeDocument>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public async Task SaveAsync(string scope, string json, CancellationToken cancellationToken)
    {
        var document = (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(d => d.Scope == scope)
                       ?? new SettingsScopeDocument { Scope = scope };
        document.Json = json;
        await _documentDatabase.UpdateAsync(document, cancellationToken).ConfigureAwait(false);
    }
}
