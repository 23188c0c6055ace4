namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// The one settings document that older servers kept in the store.
/// </summary>
public class ServerSettings
{
    public int Id { get; set; }
    public Dictionary<string, string> Values { get; set; } = new();
}
