/*
 * Reads and writes a single ServerSettings document through a wrapped document database. Configure
 * registers that document type.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Settings;

public class LegacyServerSettingsDatabase : IDocumentDatabase
{
	private readonly DocumentDatabase _documentDatabase;

	public LegacyServerSettingsDatabase(DocumentDatabase documentDatabase)
	{
		_documentDatabase = documentDatabase;
	}

	public async Task<ServerSettings?> GetAsync(CancellationToken cancellationToken)
	{
		// Returns null when no document is stored. SingleOrDefaultAsync throws if more than one is
		// stored.
		return await _documentDatabase
			.GetAsync<ServerSettings>(DocumentQuery.All, cancellationToken)
			.SingleOrDefaultAsync(cancellationToken)
			.ConfigureAwait(false);
	}

	public async Task UpdateAsync(ServerSettings settings, CancellationToken cancellationToken)
	{
		await _documentDatabase
			.UpdateAsync(settings, cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// This is an explicit interface implementation, so it can only be called through
	/// IDocumentDatabase.
	/// </summary>
	void IDocumentDatabase.Configure()
	{
		_documentDatabase.Configure(DocumentConfiguration.Create<ServerSettings>());
	}
}
