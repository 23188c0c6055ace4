using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

public class MultitenancySettings(IGlobalAppSettingsSnapshot settings) : IMultitenancySettings
{
    public bool Enabled => settings.Get<bool>("multitenancy.enabled");
}
