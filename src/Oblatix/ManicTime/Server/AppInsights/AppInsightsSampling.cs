/*
 * Holds the sampling settings and a telemetry processor that runs ahead of the sampler. For items
 * that support sampling, it sets SamplingPercentage to 100 on two kinds of item: traces at or
 * above the configured severity, and items whose CategoryName property starts with an excluded
 * category.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.ManicTime.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    /// <summary>
    /// Null or outside 0 to 100 turns off sampling setup in ConfigureAppInsights.
    /// </summary>
    public double? Percentage { get; set; }
    
    /// <summary>
    /// Joined with commas into the sampler's excluded types list.
    /// </summary>
    public string[]? ExcludedTypes { get; set; }
    
    public string[]? ExcludedCategories { get; set; }
    
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}

public class ExtendedSamplingTelemetryProcessor: ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;
    private readonly string[]? _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;

    public ExtendedSamplingTelemetryProcessor(
        ITelemetryProcessor next,
        string[]? excludedCategories,
        SeverityLevel? excludedMinSeverityLevel)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _excludedCategories = excludedCategories;
        _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }

    public void Process(ITelemetry telemetry)
    {
        if (telemetry is ISupportSampling supportSampling)
        {
            if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
            {
                supportSampling.SamplingPercentage = 100;
            }
        }

        // Every item goes on to the next processor, excluded or not; this class never drops
        // telemetry.
        _next.Process(telemetry);
    }
    
    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
        if (_excludedMinSeverityLevel is not null && telemetry is TraceTelemetry traceTelemetry)
        {
            // Compares in SeverityLevel order, so with Warning configured, Warning, Error and
            // Critical traces match; a trace with no severity compares false.
            return traceTelemetry.SeverityLevel >= _excludedMinSeverityLevel;
        }

        return false;
    }

    private bool IsExcludedCategory(ITelemetry telemetry)
    {
        if (_excludedCategories is not null && _excludedCategories.Any())
        {
            if (telemetry is ISupportProperties properties && properties.Properties.TryGetValue("CategoryName", out var categoryName))
            {
                // Prefix match ignoring case, so an entry "Oblatix" covers
                // "Oblatix.ManicTime.Server.X".
                return !string.IsNullOrWhiteSpace(categoryName) && _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
            }
        }
        return false;
    }
}
