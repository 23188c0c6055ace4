using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// Tells API clients a tag of the current client settings, so they know when to fetch them again.
/// </summary>
public class AddClientSettingsEtagMiddleware
{
    public const string HeaderName = "ManicTime-ClientSettings-ETag";

    private readonly RequestDelegate _next;

    public AddClientSettingsEtagMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task Invoke(HttpContext context, IGlobalAppSettingsSnapshot settings)
    {
        if (ApiHelper.IsApiRequest(context.Request))
        {
            // Missing client settings hash as the empty string, so the tag is still stable.
            var clientSettings = settings.Get<JToken>("clientSettings")?.ToString(Newtonsoft.Json.Formatting.None) ?? "";
            // The tag keeps the first 16 hex characters, which are 64 of the 256 hash bits. The
            // same compact JSON always gives the same tag.
            var etag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientSettings)))[..16];
            // Computed before next runs, but written as headers start, so the tag is present
            // whatever later steps write.
            context.Response.OnStarting(() =>
            {
                context.Response.Headers[HeaderName] = etag;
                return Task.CompletedTask;
            });
        }

        return _next(context);
    }
}
