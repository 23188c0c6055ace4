/*
 * Reads the global client settings, parses their license string and maps it to a SettingPair: null
 * when there is no key or the provider returns no data, SettingPair.Default for the "(none)" key,
 * and otherwise the key paired with the provider's data.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseEvaluator(
    GlobalAppSettings globalAppSettings,
    LicenseDataProvider licenseDataProvider)
{
    public SettingPair Evaluate()
    {
        var clientSettings = globalAppSettings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal();
        ClientSettingsLicensingDto licensing = clientSettings?.Licensing;
        LicenseValidator.Validate(licensing);

        // A null or whitespace license string makes Parse return null, so Evaluate returns null.
        var keyValue = LicenseKey.Parse(licensing?.License);
        if (keyValue == null)
        {
            return null;
        }

        if (keyValue.Kind == LicenseKeyKind.None)
        {
            return SettingPair.Default;
        }

        var info = licenseDataProvider.Validate(keyValue.Name, keyValue.Value);
        if (info == null)
        {
            return null;
        }

        return new SettingPair(keyValue, info);
    }
}
