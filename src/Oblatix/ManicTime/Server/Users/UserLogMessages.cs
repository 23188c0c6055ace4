using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

internal static partial class UserLogMessages
{
    [LoggerMessage(LogLevel.Information, "User {Name} created.")]
    public static partial void UserCreated(this ILogger logger, string name);

    [LoggerMessage(LogLevel.Debug, "User {Name} found in database.")]
    public static partial void UserFoundInDatabase(this ILogger logger, string name);

    [LoggerMessage(LogLevel.Information, "User {Username} not found.")]
    public static partial void UserNotFound(this ILogger logger, string username);

    [LoggerMessage(LogLevel.Debug, "User belongs to hierarchy root team: {BelongsToHierarchyRootTeam}.")]
    public static partial void BelongsToHierarchyRootTeam(this ILogger logger, bool belongsToHierarchyRootTeam);
}
