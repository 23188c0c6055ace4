/*
 * Holds the startup services state; SetStarted is the only way to change it.
 */
namespace Oblatix.ManicTime.Server.Hosting;

public class StartupServicesStateAccessor
{
    public StartupServicesState State { get; private set; }

    public void SetStarted() => State = StartupServicesState.Started;
}
