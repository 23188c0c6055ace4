using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    NotStarted,
    Started,
}

/// <summary>
/// A part that starts after the web host and stops with it.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts every registered startup service in order, then marks the services started; stops the
/// started ones in reverse order.
/// </summary>
public class StartupServiceController
{
    private readonly IStartupService[] _services;
    private readonly StartupServicesStateAccessor _stateAccessor;
    private readonly List<IStartupService> _started = [];

    public StartupServiceController(IEnumerable<IStartupService> services, StartupServicesStateAccessor stateAccessor)
    {
        _services = services.ToArray();
        _stateAccessor = stateAccessor;
    }

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in _services)
        {
            var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteInfo("Startup service {0}: {1}", service.GetType().Name, result);
            if (result == StartupServiceStartResult.Started)
                lock (_started)
                    _started.Add(service);
        }

        _stateAccessor.SetStarted();
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        IStartupService[] started;
        lock (_started)
            started = Enumerable.Reverse(_started).ToArray();

        foreach (var service in started)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
            ApplicationLog.WriteInfo("Startup service {0} stopped", service.GetType().Name);
        }
    }
}
