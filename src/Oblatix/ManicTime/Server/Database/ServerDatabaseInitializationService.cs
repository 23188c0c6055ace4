/*
 * A startup service whose only effect is to report Started when the InitDb startup argument is set
 * and NotStarted otherwise; stopping completes immediately with no work.
 */
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Database
{
    public class ServerDatabaseInitializationService : IStartupService
    {
        private readonly ServerStartupArguments _startupArguments;

        public ServerDatabaseInitializationService(ServerStartupArguments startupArguments)
        {
            _startupArguments = startupArguments;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(
                    _startupArguments.InitDb
                            ? StartupServiceStartResult.Started
                            : StartupServiceStartResult.NotStarted
            );
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // A completed Task<bool> also serves as a completed Task.
            return Task.FromResult(true);
        }
    }
}
