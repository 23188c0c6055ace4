using System.Reactive.Linq;
using static Oblatix.ManicTime.Shared.Schedulers;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    /// <summary>
    /// Requests a primary-team update after any team save. The updater scheduler is given a
    /// one-second delay each time.
    /// </summary>
    public class PrimaryTeamSavedObserver
    {
        private readonly IObservable<TeamSaved> _teamSavedObservable;
        private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
        private IDisposable? _subscription;

        public PrimaryTeamSavedObserver(
            IObservable<TeamSaved> teamSavedObservable,
            PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
        {
            _teamSavedObservable = teamSavedObservable;
            _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        }

        public void Start()
        {
            // Repeated Start calls keep the single existing subscription instead of scheduling
            // twice per save.
            if (_subscription != null) return;

            // Handled on the task pool so the code publishing TeamSaved is not blocked by
            // scheduling.
            _subscription = _teamSavedObservable.ObserveOn(TaskPool).Subscribe(_ =>
            {
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
        }

        public void Stop()
        {
            _subscription?.Dispose();
            _subscription = null;
        }
    }
}
