using System.DirectoryServices.ActiveDirectory;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
    ActiveDirectoryDomain GetCurrentDomain();
}

/// <summary>
/// The domain of this machine, read from Active Directory; Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
    public ActiveDirectoryDomain GetCurrentDomain() => new(Domain.GetCurrentDomain().Name);
}
