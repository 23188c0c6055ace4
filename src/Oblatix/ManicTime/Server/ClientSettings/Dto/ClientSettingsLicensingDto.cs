namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientSettingsLicensingDto
{
    /// <summary>
    /// "name-key", or "(none)" for the trial.
    /// </summary>
    public string License { get; set; }
}
