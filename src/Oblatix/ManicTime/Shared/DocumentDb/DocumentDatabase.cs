using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Database.Logging;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// A store whose types configure their documents in it.
/// </summary>
public interface IDocumentDatabase
{
    void Configure();
}

public record DocumentQuery(int[] Ids)
{
    /// <summary>
    /// Null ids mean every document of the type.
    /// </summary>
    public static DocumentQuery All { get; } = new((int[])null);

    public static DocumentQuery WithIds(params int[] ids) => new(ids);
}

public record DocumentMetadata(int Id, DateTime UpdatedUtcTime);

/// <summary>
/// Names a document type and the property that holds its id.
/// </summary>
public record DocumentConfiguration(Type Type, string Name, PropertyInfo IdProperty)
{
    public static DocumentConfiguration Create<T>(string idPropertyName = "Id")
        => new(typeof(T), typeof(T).Name, typeof(T).GetProperty(idPropertyName) ?? throw new ArgumentException("No id property " + idPropertyName));
}

/// <summary>
/// Keeps typed documents as JSON in one SQLite file.
/// </summary>
public class DocumentDatabase
{
    private readonly string _connectionString;
    private readonly ConcurrentDictionary<Type, DocumentConfiguration> _configurations = new();

    public DocumentDatabase(string filePath)
    {
        // Creates the folder so SQLite can create the file in it.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath, DefaultTimeout = 30 }.ToString();
        // The key is (Type, Id), so ids are unique only within one type.
        Execute("CREATE TABLE IF NOT EXISTS Documents (Type TEXT NOT NULL, Id INTEGER NOT NULL, Json TEXT NOT NULL, UpdatedUtc TEXT NOT NULL, PRIMARY KEY (Type, Id))");
    }

    /// <summary>
    /// A later configuration for the same type replaces the earlier one.
    /// </summary>
    public void Configure(DocumentConfiguration configuration) => _configurations[configuration.Type] = configuration;

    public async IAsyncEnumerable<T> GetAsync<T>(DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var configuration = GetConfiguration<T>();
        // All rows are read, ordered by id, and the connection is closed before the first document
        // is yielded.
        foreach (var (_, json, _) in await QueryAsync(configuration.Name, query, cancellationToken).ConfigureAwait(false))
            yield return JsonConvert.DeserializeObject<T>(json);
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string name, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var (id, _, updated) in await QueryAsync(name, query, cancellationToken).ConfigureAwait(false))
            yield return new DocumentMetadata(id, updated);
    }

    /// <summary>
    /// Saves the document under its id; a document with id 0 gets the next free id.
    /// </summary>
    public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken = default)
    {
        var configuration = GetConfiguration<T>();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Allocating the id and writing the row share one transaction. If either throws, disposal
        // leaves nothing committed.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The id property must be an int, or this cast throws.
        var id = (int)configuration.IdProperty.GetValue(document)!;
        if (id == 0)
        {
            // The next id is the type's highest id plus one. For example, ids 1, 2 and 5 give 6,
            // and deleting 6 lets it be handed out again.
            id = Convert.ToInt32(await ExecuteAsync(connection, "Scalar", "SELECT IFNULL(MAX(Id), 0) + 1 FROM Documents WHERE Type = $type",
                c => c.ExecuteScalarAsync(cancellationToken), ("$type", configuration.Name)).ConfigureAwait(false));
            // The id is set before serialising, so both the stored JSON and the caller's object
            // carry it.
            configuration.IdProperty.SetValue(document, id);
        }

        // An existing row with the same type and id is replaced whole. A non-zero id not yet
        // stored is inserted under that id.
        await ExecuteAsync(connection, "NonQuery", "INSERT OR REPLACE INTO Documents (Type, Id, Json, UpdatedUtc) VALUES ($type, $id, $json, $updated)",
            c => c.ExecuteNonQueryAsync(cancellationToken),
            ("$type", configuration.Name), ("$id", id), ("$json", JsonConvert.SerializeObject(document)), ("$updated", DateTime.UtcNow.ToString("O"))).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return document;
    }

    public async Task DeleteAsync<T>(int id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Deleting an id that does not exist changes nothing.
        await ExecuteAsync(connection, "NonQuery", "DELETE FROM Documents WHERE Type = $type AND Id = $id",
            c => c.ExecuteNonQueryAsync(cancellationToken), ("$type", GetConfiguration<T>().Name), ("$id", id)).ConfigureAwait(false);
    }

    private DocumentConfiguration GetConfiguration<T>()
        => _configurations.GetOrAdd(typeof(T), _ => DocumentConfiguration.Create<T>());

    private async Task<List<(int Id, string Json, DateTime Updated)>> QueryAsync(string name, DocumentQuery query, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var parameters = new List<(string, object)> { ("$type", name) };
        var sql = "SELECT Id, Json, UpdatedUtc FROM Documents WHERE Type = $type";
        if (query.Ids != null)
        {
            // Each id gets its own parameter. For example, ids [4, 9] give "AND Id IN ($id0,
            // $id1)".
            parameters.AddRange(query.Ids.Select((id, i) => ("$id" + i, (object)id)));
            sql += " AND Id IN (" + string.Join(", ", query.Ids.Select((_, i) => "$id" + i)) + ")";
        }

        return await ExecuteAsync(connection, "Reader", sql + " ORDER BY Id", async command =>
        {
            var rows = new List<(int, string, DateTime)>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                rows.Add((reader.GetInt32(0), reader.GetString(1), DateTime.Parse(reader.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind)));
            return rows;
        }, parameters.ToArray()).ConfigureAwait(false);
    }

    private void Execute(string sql)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // Blocks on the async call, since this runs from the constructor.
        ExecuteAsync(connection, "NonQuery", sql, c => c.ExecuteNonQueryAsync()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Runs one command inside a command log context, so the command log records it.
    /// </summary>
    private static async Task<TResult> ExecuteAsync<TResult>(SqliteConnection connection, string commandType, string sql,
        Func<SqliteCommand, Task<TResult>> execute, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);

        // Every command, including failed ones, runs inside a log context that is disposed when
        // the command ends.
        using var logContext = DatabaseCommandLogContext.Create(commandType, (IDbCommand)command);
        try
        {
            var result = await execute(command).ConfigureAwait(false);
            // Rows affected are recorded only for int results, so reader and scalar commands
            // report none.
            if (result is int rowsAffected)
                logContext.SetRowsAffected(rowsAffected);
            return result;
        }
        catch (Exception e)
        {
            // The error is recorded and the original exception rethrown unchanged.
            logContext.SetError(e);
            throw;
        }
    }
}
