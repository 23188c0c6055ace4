using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsServerDto
{
    public string Url { get; set; }
    public string Password { get; set; }
}

/// <summary>
/// The settings file that trackers are set up with.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    // The tracker reads this name to tell whether its user may change the settings.
    public string _override { get; set; }
}

public static class DeploymentSettingsExtensions
{
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) => settings.Get<DeploymentFileDto>("deployment");
}
