using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    /// <summary>
    /// The NetBIOS name of the domain this process runs in (the machine name outside a domain).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
