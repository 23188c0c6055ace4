using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
    public static class PrimaryTeamExtensions
    {
        /// <summary>
        /// Only memberships without an environment qualify. Any such entry for the user is enough.
        /// </summary>
        public static bool CanBePrimaryTeamForUser(this Team team, int userId)
        {
            return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
        }
    }
}
