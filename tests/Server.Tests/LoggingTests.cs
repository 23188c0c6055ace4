using System.Net;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

[Collection("Server")]
public class LoggingTests(ServerFixture server)
{
    [Fact]
    public async Task DatabaseCommandLogPairsStartAndCompletionEntries()
    {
        await server.Resolve<IUserDatabase>().GetAllUsersAsync(default);

        JObject[] entries = [];
        // The log is written in the background, so the test rereads it up to 50 times at 100 ms
        // until an entry with Elapsed appears.
        for (var i = 0; i < 50 && !entries.Any(e => e["Elapsed"] != null); i++)
        {
            await Task.Delay(100);
            var file = Directory.GetFiles(Path.Combine(server.Root, "logs"), "DatabaseCommands-*.log").Single();
            // FileShare.ReadWrite lets the file open while the logger still holds it for writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            entries = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToArray();
        }

        // A start entry and its completion share a CommandIndex, and the completion carries no
        // Command.
        var start = entries.Last(e => ((string)e["Command"])?.StartsWith("SELECT Id, Json") == true);
        var completion = entries.Single(e => (long)e["CommandIndex"]! == (long)start["CommandIndex"]! && e["Command"] == null);
        Assert.Equal("Reader", (string)start["CommandType"]);
        Assert.NotNull(completion["Elapsed"]);
    }

    [Theory]
    [InlineData(true, false, null, "/api/timelines", true)]
    [InlineData(false, false, null, "/api/timelines", false)]
    [InlineData(false, true, null, "/api/timelines", true)]
    [InlineData(true, false, "10.0.0.9", "/api/timelines", false)]
    [InlineData(true, false, "127.0.0.1", "/api/timelines/", true)]
    [InlineData(true, false, null, "/api/other", false)]
    [InlineData(true, false, null, "/api/screenshots/x", true)]
    public void RequestMatcherAppliesEveryFilter(bool debug, bool logAll, string address, string path, bool expected)
    {
        // The unparsable address is expected to be ignored. The device must be "Desk", and a
        // trailing "*" matches any path below it.
        var settings = new RequestLoggingSettings(logAll, address == null ? null : [address, "not an address"], ["Desk"], null, ["/api/timelines", "/api/screenshots/*"]);
        var matcher = RequestMatcher.Create(() => debug, settings, NullLogger<RequestMatcher>.Instance);
        var context = new DefaultHttpContext();
        context.Connection.RemoteIpAddress = IPAddress.Loopback;
        context.Request.Path = path;
        context.Request.Headers["X-Request-ID"] = "1";
        context.Request.Headers["ManicTime-Env-DeviceSystemName"] = "Desk";

        Assert.Equal(expected, matcher.IsMatch(context));

        // A wrong device name fails even where every other filter matched.
        context.Request.Headers["ManicTime-Env-DeviceSystemName"] = "Other";
        Assert.False(matcher.IsMatch(context));
    }

    [Fact]
    public async Task RequestLoggingMiddlewareLogsOnlyMatchedRequests()
    {
        var settings = new GlobalAppSettings(JObject.Parse("""{ "logging": { "debug": true, "requests": { "paths": ["/api/a"] } } }"""));
        var logger = new ListLogger<RequestLoggingMiddleware>();
        var middleware = new RequestLoggingMiddleware(_ => Task.CompletedTask, settings, logger, NullLogger<RequestMatcher>.Instance);

        await middleware.Invoke(new DefaultHttpContext { Request = { Path = "/api/b" } });
        Assert.Empty(logger.Messages);

        await middleware.Invoke(new DefaultHttpContext { Request = { Path = "/api/a" } });
        // A matched request produces two messages.
        Assert.Equal(2, logger.Messages.Count);
    }

    [Fact]
    public void SamplingSettingsPutTheExtendedProcessorBeforeTheSampler()
    {
        // With sampling on, the extended processor must come first, ahead of the
        // SamplingTelemetryProcessor, and a line is logged.
        var withSampling = ConfigureAppInsights(new AppInsightsSamplingSettings { Percentage = 10, ExcludedMinSeverityLevel = SeverityLevel.Warning }, out var logger);
        Assert.IsType<ExtendedSamplingTelemetryProcessor>(withSampling[0]);
        Assert.IsType<SamplingTelemetryProcessor>(withSampling[1]);
        Assert.Contains(logger.Messages, m => m.StartsWith("Sampling enabled"));

        // Default settings add neither processor and log nothing.
        var withoutSampling = ConfigureAppInsights(new AppInsightsSamplingSettings(), out logger);
        Assert.DoesNotContain(withoutSampling, p => p is ExtendedSamplingTelemetryProcessor or SamplingTelemetryProcessor);
        Assert.Empty(logger.Messages);
    }

    [Fact]
    public void ExtendedProcessorKeepsExcludedTraces()
    {
        var next = new RecordingProcessor();
        // The category match ignores case ("oblatix.ManicTime.X"). Error traces and traces from
        // that category get 100 percent, other traces stay unset, and all three are still passed
        // on.
        var processor = new ExtendedSamplingTelemetryProcessor(next, ["Oblatix"], SeverityLevel.Error);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var info = new TraceTelemetry("i", SeverityLevel.Information);
        var category = new TraceTelemetry("c", SeverityLevel.Information) { Properties = { ["CategoryName"] = "oblatix.ManicTime.X" } };

        foreach (var item in new[] { error, info, category })
            processor.Process(item);

        Assert.Equal(100, ((ISupportSampling)error).SamplingPercentage);
        Assert.Null(((ISupportSampling)info).SamplingPercentage);
        Assert.Equal(100, ((ISupportSampling)category).SamplingPercentage);
        Assert.Equal(3, next.Count);
    }

    [Fact]
    public void JsonConsoleArgumentWritesConsoleLinesAsJson()
    {
        // Configure replaces Startup.Container and ConsoleWriter.Output, so both are restored in
        // finally for the other tests.
        var container = Startup.Container;
        var output = new StringWriter();
        var consoleOut = Console.Out;
        try
        {
            var settings = new GlobalAppSettings(TestSettings.Create(Directory.CreateTempSubdirectory().FullName));
            AutofacConfiguratorFactory.Create(settings, ServerStartupArguments.Parse(["--json-console"])).Configure();
            Console.SetOut(output);
            ConsoleWriter.Write(ConsoleWriterEntryType.StdOut, "half ", ConsoleLineEnding.Empty);
            ConsoleWriter.Info("line");
        }
        finally
        {
            Console.SetOut(consoleOut);
            ConsoleWriter.Output = null;
            Startup.Container = container;
        }

        // Text written without a line ending joins the next line into a single JSON entry.
        Assert.Equal("""{"Type":"StdOut","Content":"half line"}""", output.ToString().Trim());
    }

    private static List<ITelemetryProcessor> ConfigureAppInsights(AppInsightsSamplingSettings sampling, out ListLogger<object> logger)
    {
        var configuration = new TelemetryConfiguration();
        var capturing = new ListLogger<object>();
        var services = new ServiceCollection()
            .AddSingleton(configuration)
            .AddSingleton(Microsoft.Extensions.Options.Options.Create(sampling))
            .AddSingleton<ILoggerFactory>(new ListLoggerFactory(capturing))
            .BuildServiceProvider();

        new ApplicationBuilder(services).ConfigureAppInsights();
        logger = capturing;
        return configuration.DefaultTelemetrySink.TelemetryProcessors.ToList();
    }

    private class RecordingProcessor : ITelemetryProcessor
    {
        public int Count { get; private set; }

        public void Process(ITelemetry item) => Count++;
    }
}

public class ListLogger<T> : ILogger<T>
{
    public List<string> Messages { get; } = [];

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        => Messages.Add(formatter(state, exception));
}

public class ListLoggerFactory(ILogger logger) : ILoggerFactory
{
    public ILogger CreateLogger(string categoryName) => logger;

    public void AddProvider(ILoggerProvider provider)
    {
    }

    public void Dispose()
    {
    }
}
