using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class ClientSettingsExtensions
{
    private const string Key = "clientSettings";

    /// <summary>
    /// Never returns null: a missing entry becomes a ClientSettingsValues built with null.
    /// </summary>
    public static ClientSettingsValues GetClientSettings(this IGlobalAppSettingsSnapshot settings) => settings.Get<ClientSettingsValues>(Key) ?? new ClientSettingsValues(null);

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsValues clientSettings) => updater.Set(Key, clientSettings);
}
