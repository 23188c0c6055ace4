using System.IO.Compression;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Hosting;

/// <summary>
/// Reads gzip, deflate or brotli request bodies as plain ones.
/// </summary>
public class RequestDecompressionMiddleware
{
    private readonly RequestDelegate _next;

    public RequestDecompressionMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var body = context.Request.Body;
        // Only a single encoding is handled. A list such as "gzip, br" matches no case, and the
        // body is left as sent.
        Stream decompressed = context.Request.Headers.ContentEncoding.ToString().ToLowerInvariant() switch
        {
            "gzip" => new GZipStream(body, CompressionMode.Decompress),
            "deflate" => new ZLibStream(body, CompressionMode.Decompress),
            "br" => new BrotliStream(body, CompressionMode.Decompress),
            _ => null,
        };

        if (decompressed != null)
        {
            context.Request.Body = decompressed;
            // The header is removed so no later step decompresses the body again. The length is
            // cleared because the decompressed size is unknown.
            context.Request.Headers.Remove("Content-Encoding");
            context.Request.ContentLength = null;
        }

        await _next(context);
    }
}
