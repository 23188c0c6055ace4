using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Derives the WebCat key from the licence token, or from the document store's sync date when the
/// token has no endpoint type.
/// </summary>
internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseEvaluator _licenseEvaluator;
    private readonly DocumentRevisionProvider _documentRevisionProvider;
    private readonly HashAlgorithm _md5 = MD5.Create();

    public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseEvaluator = serviceProvider.GetRequiredService<LicenseEvaluator>();
        _documentRevisionProvider = serviceProvider.GetRequiredService<DocumentRevisionProvider>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var token = _licenseEvaluator.Evaluate();
        // No licence or a disabled licence means no key, so automatic categorisation gets nothing
        // to send.
        if (token == null || token.Details.IsDisabled) return null;

        if (token.Kind.Kind != default)
        {
            // Base64 of the 16-byte MD5 digest, always 24 characters.
            return Convert.ToBase64String(_md5.ComputeHash(Encoding.UTF8.GetBytes(token.Kind.Value)));
        }

        return await _documentRevisionProvider.GetRevisionAsync();
    }
}
