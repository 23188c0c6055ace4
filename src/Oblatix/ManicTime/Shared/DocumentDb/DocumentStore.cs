namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Keeps one type of record as documents in the store, with an int Id property.
/// </summary>
public abstract class DocumentStore<T> : IDocumentDatabase
{
    protected DocumentStore(DocumentDatabase documentDatabase)
    {
        DocumentDatabase = documentDatabase;
    }

    protected DocumentDatabase DocumentDatabase { get; }

    void IDocumentDatabase.Configure() => DocumentDatabase.Configure(DocumentConfiguration.Create<T>());

    public async Task<T[]> GetAllAsync(CancellationToken cancellationToken)
        => await DocumentDatabase.GetAsync<T>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

    public virtual Task<T> SaveAsync(T document, CancellationToken cancellationToken) => DocumentDatabase.UpdateAsync(document, cancellationToken);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) => DocumentDatabase.DeleteAsync<T>(id, cancellationToken);

    protected async Task DeleteWhereAsync(Func<T, bool> predicate, CancellationToken cancellationToken)
    {
        var idProperty = DocumentConfiguration.Create<T>().IdProperty;
        foreach (var document in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(predicate))
            await DeleteAsync((int)idProperty.GetValue(document)!, cancellationToken).ConfigureAwait(false);
    }
}
