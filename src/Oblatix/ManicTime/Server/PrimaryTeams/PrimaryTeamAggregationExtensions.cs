using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamAggregationExtensions
    {
        /// <summary>
        /// Items whose user is null, has no primary team, or whose team id is missing from teamById
        /// are dropped rather than grouped.
        /// </summary>
        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
            this IEnumerable<T> source,
            Func<T, ServerUser> getUser,
            IReadOnlyDictionary<int, Team> teamById)
        {
            return source.GroupByPrimaryTeam(a =>
            {
                var user = getUser(a);
                if (user?.PrimaryTeamId == null) return null;

                return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
            });
        }

        public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
            this IEnumerable<T> source,
            Func<T, Team?> getPrimaryTeam)
        {
            // Groups by the Team instance, so equal ids only merge when the selector returns the
            // same object or Team defines equality.
            return source
                .Select(a => new { Item = a, Team = getPrimaryTeam(a) })
                .Where(a => a.Team != null)
                .GroupBy(a => a.Team!, a => a.Item);
        }
    }
}
