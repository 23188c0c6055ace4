/*
 * Writes a license key into the global client settings. A key whose kind is 1 is first checked
 * against the license data provider. The key string is then wrapped in a licensing DTO and
 * validated. After that, a global-scope updater is opened, the Licensing entry in the global
 * dynamic settings is replaced, and the change is committed. The updater is disposed when the
 * method exits, whether or not the commit ran.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseSettingsUpdater
{
    private readonly GlobalAppSettings globalSettings;
    private readonly LicenseDataProvider licenseDataProvider;

    public LicenseSettingsUpdater(GlobalAppSettings globalSettings, LicenseDataProvider licenseDataProvider)
    {
        this.globalSettings = globalSettings;
        this.licenseDataProvider = licenseDataProvider;
    }

    public async Task UpdateLicenseAsync(LicenseKey request, CancellationToken cancellationToken = default)
    {
        // For this kind, the name and value must resolve to license options; otherwise the method
        // throws before any settings are touched.
        if ((int)request.Kind == 1)
        {
            var options = licenseDataProvider.GetLicenseOptions(request.Name, request.Value);
            if (options == null)
            {
                throw new InvalidOperationException("Unable to find background job by its ID.");
            }
        }

        var settings = new ClientSettingsLicensingDto
        {
            License = request.ToKeyString()
        };
        // If validation throws, it happens before the updater is opened.
        LicenseValidator.Validate(settings);

        using var updater = await globalSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();
        // The record copy keeps every other section as read and rebuilds only Global, so other
        // global settings are carried over unchanged.
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global)
                .Update(nameof(ClientSettings.Licensing), settings)
                .Serialize()
        });

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
