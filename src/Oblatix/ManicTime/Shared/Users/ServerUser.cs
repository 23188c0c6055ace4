using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Shared.Users;

public static class UserTypes
{
    public const string Manictime = "ManicTime";
    public const string Windows = "Windows";
}

/// <summary>
/// A stored user. The changing methods return a changed copy and leave this one as it is.
/// </summary>
public class ServerUser
{
    public int UserId { get; set; }
    public string UserType { get; set; } = UserTypes.Manictime;
    public string UserKey { get; set; }
    public string Username { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public int RoleId { get; set; }
    public bool EditOwnTags { get; set; }
    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsArchived { get; set; }
    public bool IsHammerhead { get; set; }
    public bool RecordingIsEnabled { get; set; }
    public NullableExpectedWorkHoursSettings ExpectedWorkHoursByDay { get; set; }
    public int[] EligibleUsersWithoutTeams { get; set; }
    public int? PrimaryTeamId { get; set; }
    public int? HierarchyRootTeamId { get; set; }
    public string MailError { get; set; }
    public string Password { get; set; }
    public string Token { get; set; }
    public string CookieSecret { get; set; }
    public string LockSecret { get; set; }
    public string PasswordResetSecret { get; set; }

    public bool BelongsToHierarchyRootTeam() => HierarchyRootTeamId != null;

    public ServerUser Archive() => With(u => u.IsArchived = true);

    public ServerUser Deactivate() => With(u => u.IsActive = false);

    public ServerUser SetMailError(string mailError) => With(u => u.MailError = mailError);

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => With(u => u.PrimaryTeamId = primaryTeamId);

    /// <summary>
    /// A null email keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string email) => With(u =>
    {
        u.Username = username;
        u.DisplayName = displayName;
        u.UserKey = userKey;
        u.Email = email ?? Email;
    });

    /// <summary>
    /// For a built-in user, whose username is also the key.
    /// </summary>
    public ServerUser Update(string username, string displayName, string email) => Update(username, displayName, username, email);

    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) => With(u =>
    {
        u.Password = passwordHash;
        u.Token = token;
        u.CookieSecret = cookieSecret;
        u.PasswordResetSecret = null;
    });

    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) => With(u =>
    {
        u.Password = passwordHash;
        u.Token = token;
        u.CookieSecret = cookieSecret;
    });

    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) => With(u =>
    {
        u.Password = passwordHash;
        u.Token = token;
        u.CookieSecret = cookieSecret;
        u.LockSecret = null;
        u.IsActive = true;
    });

    public override string ToString() => $"{UserId} {Username}";

    private ServerUser With(Action<ServerUser> change)
    {
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }
}
