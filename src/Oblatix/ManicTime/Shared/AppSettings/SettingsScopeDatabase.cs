using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class SettingsScopeDocument
{
    public int Id { get; set; }
    /// <summary>
    /// One document per scope key.
    /// </summary>
    public string Scope { get; set; }
    public string Json { get; set; }
}

/// <summary>
/// Keeps each stored settings scope as one document.
/// </summary>
public class SettingsScopeDatabase : DocumentStore<SettingsScopeDocument>
{
    public SettingsScopeDatabase(DocumentDatabase documentDatabase)
        : base(documentDatabase)
    {
    }

    public async Task SaveAsync(string scope, string json, CancellationToken cancellationToken)
    {
        // Every document is loaded to find the scope. Two documents with the same scope make
        // SingleOrDefault throw. A new document starts with Id 0.
        var document = (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(d => d.Scope == scope)
                       ?? new SettingsScopeDocument { Scope = scope };
        document.Json = json;
        await SaveAsync(document, cancellationToken).ConfigureAwait(false);
    }
}
