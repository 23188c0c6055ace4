namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Keeps one type of record as documents in the store, with an int id property ("Id" unless named).
/// </summary>
public abstract class DocumentStore<T> : IDocumentDatabase
{
    protected DocumentStore(DocumentDatabase documentDatabase, string idPropertyName = "Id")
    {
        DocumentDatabase = documentDatabase;
        Configuration = DocumentConfiguration.Create<T>(idPropertyName);
    }

    protected DocumentDatabase DocumentDatabase { get; }

    protected DocumentConfiguration Configuration { get; }

    void IDocumentDatabase.Configure() => DocumentDatabase.Configure(Configuration);

    public async Task<T[]> GetAllAsync(CancellationToken cancellationToken)
        => await DocumentDatabase.GetAsync<T>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public virtual Task<T> SaveAsync(T document, CancellationToken cancellationToken) => DocumentDatabase.UpdateAsync(document, cancellationToken);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => DocumentDatabase.DeleteAsync<T>(id, cancellationToken);

    protected async Task DeleteWhereAsync(Func<T, bool> predicate, CancellationToken cancellationToken)
    {
        foreach (var document in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(predicate))
            await DeleteAsync((int)Configuration.IdProperty.GetValue(document)!, cancellationToken).ConfigureAwait(false);
    }
}
