using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: the built-in user list or a Windows account.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    /// <summary>
    /// Sources that don't override these members report no admin rights, no email and no names.
    /// </summary>
    bool IsAdmin => false;
    string UserEmailAddress => null;
    string FirstName => null;
    string LastName => null;
}

public interface IWindowsUser : IUserSource;

/// <summary>
/// A user of the built-in user list; the username is its key and email.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string displayName = null, string password = null, string token = null,
        string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
    {
        Username = username;
        DisplayName = displayName;
        Password = password;
        Token = token;
        CookieSecret = cookieSecret;
        LockSecret = lockSecret;
        PasswordResetSecret = passwordResetSecret;
    }

    public string UserType => UserTypes.Manictime;
    /// <summary>
    /// The username doubles as the key, so a lookup by key finds it ignoring case.
    /// </summary>
    public string UserKey => Username;
    public string Username { get; }
    public string DisplayName { get; }
    public string Password { get; set; }
    public string Token { get; }
    public string CookieSecret { get; }
    public string LockSecret { get; }
    public string PasswordResetSecret { get; }
    public bool IsAdmin { get; init; }
    public string UserEmailAddress => Username;

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;
}

public record UserDetails(string Name, string Email);

public class GetOrCreateUserResult
{
    public ServerUser User { get; set; }
    public bool Disabled { get; set; }
    public bool EmailNeedsValidation { get; set; }
    public bool FirstNameNeedsValidation { get; set; }
    public bool LastNameNeedsValidation { get; set; }
}

public enum ServerUserOperation
{
    View,
    ChangeEmail,
    ResetPassword,
    Delete,
}

public enum ClientValidStatus
{
    Invalid,
    Valid,
    UserLocked,
}
