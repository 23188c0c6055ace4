namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads a dotted key such as "web.reverseProxy.addresses"; a missing key gives default(T).
    /// </summary>
    T Get<T>(string key);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    IEnumerable<string> GetAllRootKeys();

    void Set(string key, object value);

    void Delete(string key);

    Task CommitAsync(CancellationToken cancellationToken = default);
}
