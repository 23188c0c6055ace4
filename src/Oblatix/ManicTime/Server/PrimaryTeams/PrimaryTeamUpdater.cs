using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    /// <summary>
    /// Keeps every user's primary team one that the user can have: a user without one, or whose
    /// team no longer holds them, gets the first team they belong to without an environment, or none.
    /// </summary>
    public class PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase, IUserService userService)
    {
        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            foreach (var user in await userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false))
            {
                // A primary team id with no matching team counts as having no current team.
                // Duplicate team ids would make SingleOrDefault throw.
                var current = teams.SingleOrDefault(t => t.Id == user.PrimaryTeamId);
                if (current != null && current.CanBePrimaryTeamForUser(user.UserId))
                    continue;

                // Teams are taken in the order the database returns them, so the first eligible
                // one wins.
                var primaryTeamId = teams.FirstOrDefault(t => t.CanBePrimaryTeamForUser(user.UserId))?.Id;
                // Skips the write when nothing would change, e.g. there is no eligible team and
                // the user already has none.
                if (primaryTeamId == user.PrimaryTeamId)
                    continue;

                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo("Primary team of user {0} set to {1}.", user.UserId, primaryTeamId?.ToString() ?? "none");
            }
        }
    }

    /// <summary>
    /// Runs the update once after a delay; a new request replaces a pending one.
    /// </summary>
    public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater)
    {
        private readonly object _syncRoot = new();
        private readonly SemaphoreSlim _updateGate = new(1, 1);
        private readonly List<Task> _runs = [];
        private CancellationTokenSource _pending;
        private bool _stopped;

        public void Schedule(TimeSpan delay)
        {
            // The lock makes cancel-and-replace atomic with StopAsync, so no run is added after
            // stopping.
            lock (_syncRoot)
            {
                if (_stopped)
                    return;

                // Cancelling ends the pending run during its delay or its wait, and the token also
                // reaches the update if that has begun.
                _pending?.Cancel();
                _pending = new CancellationTokenSource();
                // Finished runs are dropped, so the list holds only the runs that StopAsync may
                // need to await.
                _runs.RemoveAll(r => r.IsCompleted);
                _runs.Add(RunAsync(delay, _pending.Token));
            }
        }

        public async Task StopAsync()
        {
            Task[] runs;
            lock (_syncRoot)
            {
                _stopped = true;
                _pending?.Cancel();
                runs = _runs.ToArray();
            }

            // Awaited outside the lock. Runs end on cancellation, which RunAsync swallows, so this
            // completes.
            await Task.WhenAll(runs).ConfigureAwait(false);
        }

        private async Task RunAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                // The gate keeps two updates from overlapping when a replaced run has not yet
                // stopped.
                await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await primaryTeamUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _updateGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // Other failures are logged and dropped, so a run never faults and StopAsync does
                // not throw.
                ApplicationLog.WriteError(e);
            }
        }
    }
}
