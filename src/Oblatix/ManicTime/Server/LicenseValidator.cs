using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

public static class LicenseValidator
{
    /// <summary>
    /// A licence setting is empty, "(none)" for the trial, or "name-key".
    /// </summary>
    public static void Validate(ClientSettingsLicensingDto licensing)
    {
        var license = licensing?.License;
        if (string.IsNullOrWhiteSpace(license) || license == "(none)")
            return;

        var separator = license.IndexOf('-');
        if (separator <= 0 || separator == license.Length - 1)
            throw new ValidationException("The license setting is not valid.");
    }

    /// <summary>
    /// With validateUrl, a server URL in the deployment settings must be absolute.
    /// </summary>
    public static void Validate(DeploymentFileDto deploymentFile, bool validateUrl)
    {
        var url = deploymentFile?.Server?.Url;
        if (validateUrl && url != null && !Uri.IsWellFormedUriString(url, UriKind.Absolute))
            throw new ValidationException("The deployment server URL is not valid.");
    }
}
