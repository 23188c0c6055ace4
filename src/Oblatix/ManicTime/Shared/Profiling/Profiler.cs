using System.Collections.Concurrent;
using System.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Counts named tasks and their total time; the totals are logged when profiling stops.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable Task(string name, object data = null) => new ProfilerTask(name);

    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose()
            => Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Profiler: application time {0}", getAppTime());
        foreach (var (name, (count, total)) in Profiler.Totals.OrderByDescending(t => t.Value.Total))
            ApplicationLog.WriteInfo("Profiler: {0} x{1} {2}", name, count, total);
        Profiler.Totals.Clear();
    }
}
