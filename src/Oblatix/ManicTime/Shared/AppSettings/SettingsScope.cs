namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A layer of stored settings: Global, or one user's (User/id).
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public static SettingsScope Global { get; } = new("Global", null);

    public string Key => Id == null ? Type : Type + "/" + Id;
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}
