/*
 * Builds the text of an error message for a failure on a timeline, adding the timeline's owner,
 * device and schema type when they can be looked up. CreateTimelineErrorMessageAsync asks the
 * private lookup for these details. The lookup loads the timeline and then its owner. If the
 * timeline is missing or any step throws, the message falls back to just the key and the
 * exception. The file also holds a small list extension that treats null and empty alike.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Returns true for a null reference or a Count of 0. NotNullWhen(false) tells the compiler
        /// that a false result means the list is not null.
        /// </summary>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)]this IList<T> collection) => collection == null || collection.Count == 0;
    }

    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var timelineInfo = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

            // Interpolating the exception calls its ToString, so the type, message and stack trace
            // are included. With no lookup result the message reads "Error on timeline abc.
            // System.Exception: ...". Otherwise it lists the key, the owner name, the device and
            // the schema type, separated by commas.
            return timelineInfo == null ? $"Error on timeline {timelineKey}. {ex}" : $"Error on timeline {timelineInfo.Item1}, {timelineInfo.Item2}, {timelineInfo.Item3}, {timelineInfo.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null)
                    return null;

                var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
                // SingleOrDefault throws when more than one user comes back, and the catch below
                // then yields null. When there is no owner, an empty name is used.
                var user = users.SingleOrDefault();
                return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception ex) {
                // A lookup failure is logged and turned into null, so the caller still gets the
                // key-only message instead of a second exception.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
