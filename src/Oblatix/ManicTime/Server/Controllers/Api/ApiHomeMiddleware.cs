using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Links;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// Answers GET /api with the links to the API's parts.
/// </summary>
public class ApiHomeMiddleware
{
    private readonly RequestDelegate _next;

    public ApiHomeMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, IUris uris)
    {
        // Only GET /api matches, with or without trailing slashes. The compare is case-sensitive,
        // and a null path never matches.
        if (!HttpMethods.IsGet(context.Request.Method) || context.Request.Path.Value?.TrimEnd('/') != "/api")
        {
            await _next(context);
            return;
        }

        // The link list is fixed here. A new API area needs both an IUris member and an entry in
        // this list.
        await context.Response.WriteAsJsonAsync(new
        {
            Links = new[]
            {
                new { Rel = "home", Href = uris.Home() },
                new { Rel = "token", Href = uris.Token() },
                new { Rel = "timelines", Href = uris.Timelines() },
                new { Rel = "environments", Href = uris.Environments() },
                new { Rel = "screenshots", Href = uris.Screenshots() },
                new { Rel = "tagcombinationlist", Href = uris.TagCombinationList() },
                new { Rel = "availabletagcombinationlist", Href = uris.AvailableTagcombinationList() },
                new { Rel = "clientstate", Href = uris.ClientState() },
                new { Rel = "clientsettings", Href = uris.ClientSettings() },
            },
        });
    }
}
