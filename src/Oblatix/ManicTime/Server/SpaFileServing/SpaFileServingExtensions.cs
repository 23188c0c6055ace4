using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SpaServices;
using Microsoft.Extensions.FileProviders;
using Oblatix.ManicTime.Server.Controllers.Api;

namespace Oblatix.ManicTime.Server.SpaFileServing;

public static class SpaFileServingExtensions
{
    /// <summary>
    /// Serves the SPA page from its folder, uncached, for every path but the API's, which get 404.
    /// </summary>
    public static void ConfigureSpaFileServing(this ISpaBuilder spaBuilder, SpaOptions options, IHttpContextAccessor httpContextAccessor, string spaRootPath)
    {
        spaBuilder.ApplicationBuilder.Use(next => context =>
        {
            if (!ApiHelper.IsApiRequest(httpContextAccessor.HttpContext!.Request))
                return next(context);

            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return Task.CompletedTask;
        });

        options.DefaultPageStaticFileOptions = new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(spaRootPath),
            OnPrepareResponse = a => a.Context.Response.Headers.CacheControl = "no-cache",
        };
    }
}
