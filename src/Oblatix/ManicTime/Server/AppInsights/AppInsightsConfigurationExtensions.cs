/*
 * Sets up Application Insights sampling from AppInsightsSamplingSettings when the configured
 * percentage lies between 0 and 100. It can place ExtendedSamplingTelemetryProcessor ahead of the
 * sampler so chosen telemetry is exempted. It then adds sampling, builds the default sink's
 * processor chain and logs the settings in use.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
        
        // A null or out-of-range percentage, for example 150, skips all setup and leaves the chain
        // unchanged.
        if (settings.Percentage is >= 0 and <= 100)
        {
            var configuration = app.ApplicationServices.GetService<TelemetryConfiguration>()!;
            var telemetryProcessorChainBuilder = configuration.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
            
            if (settings.ExcludedCategories is not null || settings.ExcludedMinSeverityLevel is not null)
            {
                // Added before UseSampling, so it can set an item's SamplingPercentage to 100
                // before the sampler sees that item.
                telemetryProcessorChainBuilder.Use(next => new ExtendedSamplingTelemetryProcessor(
                    next, 
                    settings.ExcludedCategories, 
                    settings.ExcludedMinSeverityLevel));
            }
            
            string? excludedTypes = settings.ExcludedTypes is null ? null : string.Join(",", settings.ExcludedTypes);
            
            telemetryProcessorChainBuilder.UseSampling(settings.Percentage.Value, excludedTypes);
            telemetryProcessorChainBuilder.Build();

            var logger = app.ApplicationServices
                .GetService<ILoggerFactory>()!
                .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
            
            logger.LogInformation("Sampling enabled: " + settings.ToJson());
        }

        return app;
    }
}
