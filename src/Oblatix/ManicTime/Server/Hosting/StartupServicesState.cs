namespace Oblatix.ManicTime.Server.Hosting;

public enum StartupServicesState
{
    /// <summary>
    /// Only Started lets requests past ServerStartingMiddleware.
    /// </summary>
    Starting,
    Started,
}
