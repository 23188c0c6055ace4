using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One async lock per key; with removeReleasedKeys a key's lock is dropped when nobody holds or
/// waits for it.
/// </summary>
public class AsyncLockWithKey(bool removeReleasedKeys)
{
    /// <summary>
    /// Users counts holders plus waiters, not only the holder.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            // The key is counted before waiting, so a concurrent release cannot remove the entry
            // while this call waits.
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait only uncounts the key. The semaphore was never acquired,
            // so nothing is released.
            Leave(key, false);
            throw;
        }

        return Disposable.Create(() => Leave(key, true));
    }

    private void Leave(string key, bool release)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (release)
                entry.Semaphore.Release();
            // The last user removes the entry, and the next LockAsync for that key creates a fresh
            // semaphore.
            if (entry.Users == 1 && removeReleasedKeys)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }
}
