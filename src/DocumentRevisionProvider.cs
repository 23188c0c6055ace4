using Oblatix.ManicTime.Shared.DocumentDb;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Builds a key from the earliest synchronization metadata date. The result, including null, is
/// computed once and cached for the instance's lifetime.
/// </summary>
internal class DocumentRevisionProvider
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _apiKey;
    private bool _apiKeyLoaded;
    private string _version = null!;

    public DocumentRevisionProvider(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;

        UpdateVersion();
    }

    private void UpdateVersion()
    {
        _version = "8123d6a2301f4e5daca92f00deaccebb";
    }

    public async Task<string?> GetRevisionAsync()
    {
        if (!_apiKeyLoaded)
        {
            var metadata = await _documentDatabase.GetMetadataAsync(
                "documentDatabaseSynchronization",
                DocumentQuery.All
            ).ToArrayAsync().ConfigureAwait(false);

            // Picks the smallest UpdatedUtcTime, so the key stays the same as later syncs add
            // documents.
            var earliestDocument = metadata.MinBy(a => a.UpdatedUtcTime);

            var earliestDate = earliestDocument?.UpdatedUtcTime is { } timestamp ? DateOnly.FromDateTime(timestamp) : (DateOnly?) null;
            if (earliestDate == null)
            {
                // No synchronization metadata yet yields a null key, and that null is cached as
                // well.
                _apiKey = null;
            }
            else
            {
                // DayNumber is an int, giving 4 bytes in machine byte order; a day maps to the
                // same key on every run.
                var bytes = BitConverter.GetBytes(earliestDate.Value.DayNumber);
                _apiKey = GenerateApiKey(bytes);
            }

            _apiKeyLoaded = true;
        }

        return _apiKey;
    }

    private string GenerateApiKey(byte[] dayBytes)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_version));
        var hash = hmac.ComputeHash(dayBytes);

        // The layout is base64(4 day bytes) + "-" + base64(32-byte HMAC). That is 8 + 1 + 44 = 53
        // characters.
        return Convert.ToBase64String(dayBytes) + "-" + Convert.ToBase64String(hash);
    }
}
