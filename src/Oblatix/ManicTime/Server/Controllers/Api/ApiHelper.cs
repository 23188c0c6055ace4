using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class ApiHelper
{
    public static bool IsApiRequest(HttpRequest request) => request.Path.StartsWithSegments("/api");

    /// <summary>
    /// A request made by script rather than a page load: it asks for JSON or says it is XHR.
    /// </summary>
    public static bool IsJavascriptRequest(HttpRequest request)
        => request.Headers.XRequestedWith == "XMLHttpRequest" || request.Headers.Accept.ToString().Contains("json");
}
