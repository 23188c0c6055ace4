namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;

/// <summary>
/// The lock that keeps one server at a time initializing the database; its value names the owner.
/// </summary>
public interface IDatabaseLockProvider
{
    string CreateLock();

    bool IsLockOwnedByMe(string value);

    Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
}
