using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with a user. When the licence has no room left, only View stays.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user, ServerUser[] activeUsers)
    {
        var allowedOperations = GetOperationsByRules(user, activeUsers);
        if (!isUserCountBelowLicenseLimit)
            allowedOperations.IntersectWith([ServerUserOperation.View]);
        return allowedOperations;
    }

    private HashSet<ServerUserOperation> GetOperationsByRules(ServerUser user, ServerUser[] activeUsers)
    {
        // SingleOrDefault throws if two entries share currentUserId. If the current user is not in
        // the list, every requested user gets an empty set.
        var currentUser = activeUsers.SingleOrDefault(a => a.UserId == currentUserId);
        var allowedOperations = new HashSet<ServerUserOperation>();
        if (currentUser == null || currentUser.IsDeleted)
            return allowedOperations;

        if (currentUser.UserType == UserTypes.Windows)
        {
            // On their own record a Windows user gets only View, even with IsHammerhead set.
            if (user.UserId == currentUser.UserId)
                allowedOperations.Add(ServerUserOperation.View);
            else if (currentUser.IsHammerhead)
            {
                if (user.UserType == UserTypes.Manictime)
                    allowedOperations.Add(ServerUserOperation.ResetPassword);

                // Delete is offered only when exactly one Windows account has this user's UserKey;
                // zero or several matches leave it out.
                var windowsUsers = activeUsers.Where(u => u.UserKey == user.UserKey && u.UserType == UserTypes.Windows).Select(u => u.UserId).ToArray();
                if (windowsUsers.Length == 1)
                    allowedOperations.Add(ServerUserOperation.Delete);
            }
        }
        else if (user.UserId == currentUser.UserId)
            return [ServerUserOperation.View, ServerUserOperation.ChangeEmail];

        return allowedOperations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder, ServerUser[] activeUsers)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => builder.GetAllowedOperations(user, activeUsers);

    public Dictionary<int, IReadOnlySet<ServerUserOperation>> GetAllowedOperations(IEnumerable<ServerUser> users)
        => users.ToDictionary(user => user.UserId, GetAllowedOperations);
}
