using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsServiceExtensions
{
    /// <summary>
    /// Adds Application Insights telemetry, with its sampling taken from the settings.
    /// </summary>
    public static IServiceCollection AddAppInsights(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddApplicationInsightsTelemetry(configuration);
        // The settings snapshot is resolved when these options are first built, not when they are
        // registered.
        services.AddOptions<AppInsightsSamplingSettings>()
            .Configure<IGlobalAppSettingsSnapshot>((options, settings) =>
            {
                var sampling = settings.Get<AppInsightsSamplingSettings>("appInsights.sampling");
                // With no sampling entry the options keep their defaults. A present entry
                // overwrites all four fields, including those it leaves null.
                if (sampling == null)
                    return;
                options.Percentage = sampling.Percentage;
                options.ExcludedTypes = sampling.ExcludedTypes;
                options.ExcludedCategories = sampling.ExcludedCategories;
                options.ExcludedMinSeverityLevel = sampling.ExcludedMinSeverityLevel;
            });
        return services;
    }
}
