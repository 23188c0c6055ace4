using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The user that work is done for, outside a request.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope SettingsScope)
{
    private static readonly AsyncLocal<UserContext> CurrentContext = new();

    public static UserContext Current
    {
        get => CurrentContext.Value;
        set => CurrentContext.Value = value;
    }
}
