using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Filters for a user lookup; each set filter must hold.
/// </summary>
public record UserDatabaseQuery(int[] UserIds, string UserType, string UserKey)
{
    /// <summary>
    /// Every filter is null, so this matches every stored user, deleted ones included.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new(null, null, null);

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    /// <summary>
    /// A null filter is skipped. UserType must match exactly, while UserKey ignores case. An empty
    /// UserIds array matches no user at all.
    /// </summary>
    public bool Matches(ServerUser user)
        => (UserIds == null || UserIds.Contains(user.UserId))
           && (UserType == null || user.UserType == UserType)
           && (UserKey == null || string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase));
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser> GetByUsernameAsync(string username, CancellationToken cancellationToken);

    /// <summary>
    /// Every stored user, deleted ones too.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The users with the given ids, or with none given, every user not deleted.
    /// </summary>
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>
    /// Null when a user of the same type and key already exists.
    /// </summary>
    Task<ServerUser> CreateAsync(ServerUser user, CancellationToken cancellationToken);

    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Keeps users as documents in the store.
/// </summary>
public class UserDatabase : DocumentStore<ServerUser>, IUserDatabase
{
    private readonly SemaphoreSlim _createLock = new(1, 1);

    public UserDatabase(DocumentDatabase documentDatabase)
        : base(documentDatabase, nameof(ServerUser.UserId))
    {
        // Configured at once: users are looked up before the startup services configure the store.
        documentDatabase.Configure(Configuration);
    }

    /// <summary>
    /// Filters in memory over every stored user, deleted ones included, so callers that want only
    /// live users must check IsDeleted themselves.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
        => (await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(query.Matches).ToArray();

    public async Task<ServerUser> GetByUsernameAsync(string username, CancellationToken cancellationToken)
    {
        var users = (await GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .Where(u => !u.IsDeleted && string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Among live users whose name matches ignoring case, the one with the exact case wins;
        // otherwise any of them is returned, or null when there is none.
        return users.FirstOrDefault(u => u.Username == username) ?? users.FirstOrDefault();
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAllAsync(cancellationToken);

    public async Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        // With ids given, users are fetched by id and no IsDeleted filter is applied here.
        if (userIds.Length > 0)
            return await DocumentDatabase.GetAsync<ServerUser>(DocumentQuery.WithIds(userIds), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return (await GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Where(u => !u.IsDeleted).ToArray();
    }

    public async Task<ServerUser> CreateAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The lock makes the duplicate check and the save one step, so two concurrent creates
        // through this instance cannot both pass the check.
        await _createLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(user.UserType, user.UserKey), cancellationToken).ConfigureAwait(false);
            // A deleted user with the same type and key does not block creation.
            if (existing.Any(u => !u.IsDeleted))
                return null;

            // Any id the caller set is discarded before saving.
            user.UserId = 0;
            return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _createLock.Release();
        }
    }

    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        // SingleOrDefault throws when more than one stored user with this type and key exists,
        // deleted ones included.
        var user = (await GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
            return null;

        user.Password = manicTimeUser.Password;
        // The password is stored as given, but the reset secret is encrypted. Encrypt throws until
        // the key and IV have been loaded.
        user.PasswordResetSecret = TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret);
        return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops the records of users marked deleted.
    /// </summary>
    public Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken) => DeleteWhereAsync(u => u.IsDeleted, cancellationToken);
}
