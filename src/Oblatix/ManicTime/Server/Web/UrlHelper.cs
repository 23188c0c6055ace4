using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Makes absolute URLs from the current request's scheme, host and path base.
/// </summary>
public class UrlHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public UrlHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string GetAbsoluteUrl(string path)
    {
        var request = _httpContextAccessor.HttpContext!.Request;
        return $"{request.Scheme}://{request.Host}{request.PathBase}{path}";
    }
}
