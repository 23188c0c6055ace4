namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    Anonymous,
    LoggedIn,
    RequiresUserProfile,
}

/// <summary>
/// Marks a request that the UI may send, and who may send it.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}
