/*
 * Configures the ASP.NET Core host on top of an Autofac container that must already be in the
 * static Container before ConfigureServices runs. ConfigureServices registers MVC with Newtonsoft
 * JSON and the vendor media types, SignalR, compression, SPA files and the authentication scheme
 * chosen from stored settings, then hands these registrations to that same container and returns
 * it as the service provider. Configure builds the middleware pipeline in a fixed order: logging,
 * path base and proxy handling, error pages, static files, token handling, routing and
 * authentication, request checks, exception mapping, controllers, plugins, client events and
 * finally the SPA fallback.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg;
using Oblatix.ManicTime.Server.Authentication.Windows;
using Oblatix.ManicTime.Server.ClientEvents;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Client;
using Oblatix.ManicTime.Server.CacheHandling;
using Oblatix.ManicTime.Server.ErrorStatusCodePage;
using Oblatix.ManicTime.Server.ExceptionHandling;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.PathBaseHandling;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Profiling;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.ResponseHeaders;
using Oblatix.ManicTime.Server.ServerVersioning;
using Oblatix.ManicTime.Server.SpaFileServing;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Time.Json;
using Oblatix.ManicTime.Shared.TimeProviders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.FeatureManagement;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Hosting;

public class Startup
{
    /// <summary>
    /// Assemblies added here before ConfigureServices runs are registered as MVC application parts,
    /// so their controllers are discovered; later additions are not picked up.
    /// </summary>
    public static List<Assembly> ApplicationParts { get; } = [];
    
    /// <summary>
    /// Must be set before ConfigureServices, which resolves settings from it and returns it as the
    /// service provider.
    /// </summary>
    public static IContainer? Container { get; set;  }

    private readonly IConfiguration _configuration;
    
    private readonly IWebHostEnvironment _webHostEnvironment;

    /// <summary>
    /// Set in ConfigureServices and read by Configure for SPA file serving, so Configure relies on
    /// ConfigureServices having run first.
    /// </summary>
    private string? _spaRootPath;
    
    public Startup(IConfiguration configuration, IWebHostEnvironment webHostEnvironment)
    {
        _configuration = configuration;
        _webHostEnvironment = webHostEnvironment;
    }
    
    public IServiceProvider ConfigureServices(IServiceCollection services)
    {
        services.AddClockTimeProvider();
        services.AddAppInsights(_configuration);

        services.AddFeatureManagement(_configuration.GetSection("FeatureManagement"));

        var mvcService = services
            .AddControllersWithViews()
            .AddNewtonsoftJson(options =>
            {
                options.SerializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
                // Null properties are left out of output, and date-like strings stay strings
                // instead of being parsed into DateTime values.
                options.SerializerSettings.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                // Assigning a new array replaces any converters already in the list rather than
                // adding to them.
                options.SerializerSettings.Converters = new Newtonsoft.Json.JsonConverter[]
                {
                    new EntityValuesConverter(),
                    new DateOnlyNewtonsoftJsonConverter(),
                    new TimeOnlyNewtonsoftJsonConverter(),
                };
            })
            .AddMvcOptions(options =>
            {
                // AddNewtonsoftJson above puts these formatters in the lists; the v2 and v3 vendor
                // JSON types are added so bodies with those content types use the same JSON
                // settings.
                var jsonInputFormatter = options.InputFormatters.OfType<NewtonsoftJsonInputFormatter>().First();
                jsonInputFormatter.SupportedMediaTypes.Add("application/vnd.manictime.v2+json");
                jsonInputFormatter.SupportedMediaTypes.Add("application/vnd.manictime.v3+json");

                var jsonOutputFormatter = options.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                jsonOutputFormatter.SupportedMediaTypes.Add("application/vnd.manictime.v2+json");
                jsonOutputFormatter.SupportedMediaTypes.Add("application/vnd.manictime.v3+json");

                options.Filters.Add(new ActionProfilerFilter());

                options.Filters.Add(new Controllers.ControllerAuthorizationFilter());
            });
       
		services.AddSignalR();

		ApplicationParts.Each(assembly => mvcService.AddApplicationPart(assembly));

        services.Configure<RazorViewEngineOptions>(options =>
        {
            // Views are looked up only as /Views/{name}.cshtml; a view named Home resolves to
            // /Views/Home.cshtml and not to the default controller-folder paths.
            options.ViewLocationFormats.Clear();
            options.ViewLocationFormats.Add("/Views/{0}.cshtml");
        });
		
		services.AddResponseCompression(options =>
        {
            options.EnableForHttps = true;
            // The vendor JSON types are appended to the default list so those responses are
            // compressed too.
            options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Append("application/vnd.manictime.v2+json").Append("application/vnd.manictime.v3+json");
        });

        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();

        // Built from the application directory, so SPA files come from ClientApp/dist beside the
        // application.
        _spaRootPath = Path.Combine(Paths.ApplicationDir, "ClientApp", "dist");
        services.AddSpaStaticFiles(options =>
        {
            options.RootPath = _spaRootPath;
            
            ApplicationLog.WriteInfo("SPA root path set: " + options.RootPath);
        });

        // Settings come from the prebuilt container; any value other than ManicTime falls back to
        // Windows authentication.
        var settingsSnapshot = Container.Resolve<IGlobalAppSettingsSnapshot>();

        switch (settingsSnapshot.AuthenticationType())
        {
            case "ManicTime":
                services.AddManicTimeAuthentication(Container);
                break;
            default:
                services.AddWindowsAuthentication();
                break;
        }
        
        var builder = new ContainerBuilder();

        builder.Populate(services);
        
        // The existing Container is passed to UpdateContainer, and that container, not one built
        // from this builder, becomes the service provider.
        builder.UpdateContainer(Container);
        
        return new AutofacServiceProvider(Container);
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, GlobalAppSettings globalAppSettings, IHttpContextAccessor httpContextAccessor)
    {
        app.ConfigureAppInsights();
        
        // Registered first, so these see every request and any exception escaping later
        // middleware.
        app.UseMiddleware<RequestLoggingMiddleware>();

        app.UseMiddleware<RequestExceptionLoggingMiddleware>();

        var settingSnapshot = globalAppSettings.GetSnapshot();

        app.UsePathBaseHandling(settingSnapshot);

        app.UseReverseProxy(
                    addresses: settingSnapshot.Get<string[]>("web.reverseProxy.addresses"),
                    networks: settingSnapshot.Get<string[]>("web.reverseProxy.networks"));

        app.UseMiddleware<RequestProfilerMiddleware>();

        // Compression sits outside the error page middleware, so generated error pages are
        // compressed too.
        app.UseResponseCompression();

        // Sits ahead of the later middleware, so on the way back it sees the error statuses they
        // and the controllers set.
        app.UseMiddleware<ErrorStatusCodePageMiddleware>();

        app.UseMiddleware<ServerStartingMiddleware>();
        
        if (env.IsDevelopment())
        {
            // The developer exception page is used only for non-JavaScript requests, leaving API
            // callers with the normal error handling.
            app.UseWhen(context => !Controllers.Api.ApiHelper.IsJavascriptRequest(context.Request), branch => branch.UseDeveloperExceptionPage());
        }

        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = responseContext => 
            {
                var headers = responseContext.Context.Response.GetTypedHeaders();
                // Every static file gets a max-age of one year, that is 365 × 86,400 = 31,536,000
                // seconds.
                headers.CacheControl = new CacheControlHeaderValue { MaxAge = TimeSpan.FromDays(365) };
            }
        });

        if (!env.IsDevelopment())
        {
            // In development the SPA is instead proxied to the dev server at the end of the
            // pipeline.
            app.UseSpaStaticFiles();
        }
		
		app.UseMiddleware<RequestDecompressionMiddleware>();

        if (settingSnapshot.ManicTimeAuthenticationEnabled())
        {
            // The /api/token endpoint is handled only for API requests and only when ManicTime
            // authentication is enabled.
            app.UseWhen(context => Controllers.Api.ApiHelper.IsApiRequest(context.Request), branch =>
            {
                branch.UseMiddleware<RopcgMiddleware>(Microsoft.Extensions.Options.Options.Create(new RopcgOptions { TokenPath = "/api/token" }));
                branch.UseMiddleware<RopcgResponseMiddleware>();
            });
        }
        
        app.UseMiddleware<Controllers.Api.ApiHomeMiddleware>();

        app.UseRouting();
        
        // Authentication and authorization sit between UseRouting and UseEndpoints so they can see
        // the selected endpoint.
        app.UseAuthentication();
        
        app.UseAuthorization();

        app.UseUi();

        app.UseMiddleware<UserMiddleware>();
        
        app.UseMiddleware<RequestThrottlingMiddleware>();
        
        app.UseMiddleware<MinServerVersionCheckMiddleware>();
        
        app.UseMiddleware<ContentFormatSelectorMiddleware>();

        app.UseMiddleware<AddServerVersionMiddleware>();

        app.UseMiddleware<AddClientSettingsEtagMiddleware>();
        
        // Exceptions thrown by the user, throttling and version-check middleware registered
        // earlier are not mapped here; only those from later middleware and controllers are.
        app.UseMiddleware<ActionExceptionHandlingMiddleware>();

        app.UseMiddleware<SetUserArchivedErrorMiddleware>();
        
        app.UseMiddleware<CacheControlMiddleware>();
        
        app.UseMiddleware<ClientContextMiddleware>();
        
        app.UseMiddleware<ResponseHeadersMiddleware>();

        app.UseEndpoints(endpoints => endpoints.MapControllers());

		// Requests under /plugins branch off here and never reach the middleware after this point.
		app.Map("/plugins", branch => branch.UsePluginStaticFiles()); 

        app.UseClientEvents();

        // Last in the pipeline, so requests not handled earlier get the SPA, proxied to
        // localhost:4200 in development.
        app.UseSpa(spa =>
        {
            if (env.IsDevelopment())
            {
                spa.UseProxyToSpaDevelopmentServer("http://localhost:4200");
            }
            else
            {
                spa.ConfigureSpaFileServing(spa.Options, httpContextAccessor, _spaRootPath);
            }
        });
    }
}
