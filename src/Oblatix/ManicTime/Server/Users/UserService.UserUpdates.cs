/*
 * Updates stored user records: refreshes names from Active Directory, records a mail error,
 * changes a user's primary team and unlocks a locked account. Each database-backed method loads
 * the user through _userDatabase, applies the change with a ServerUser method whose result
 * replaces the local user, then saves it. Unlocking compares the decrypted stored lock secret with
 * the supplied one before storing a hashed password and an encrypted token and cookie secret.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
        // Users are handled one at a time, each awaited before the next, so an exception or
        // cancellation stops the loop and leaves later users unchanged.
        foreach (var user in users)
        {
            await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.SetMailErrorAsync");
        // SingleOrDefault yields null when no row matches and throws if the query returns more
        // than one.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // Only ManicTime-type users that still hold a lock secret may get a mail error; a missing
        // user instead raises ArgumentException.
        if (user.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes user's primary team. 
    /// </summary>
    /// <param name="userId">Id of a user to update</param>
    /// <param name="primaryTeamId">Id of a new primary team</param>
    /// <returns>Updated user</returns>
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.SetPrimaryTeamAsync");
        // Unlike SetMailErrorAsync, an unknown id returns null instead of throwing; a null
        // primaryTeamId is passed through unchanged.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
        {
            return null;
        }
        
        user = user.SetPrimaryTeamId(primaryTeamId);
        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

        return user;
    }

    /// <summary>
    /// Verifies if unlock credentials match user database data.
    /// </summary>
    /// <param name="user">Credentials to match lock with username, lock database data.</param>
    /// <returns>Unlocked user</returns>
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.UnlockUserAsync");
        // The direct cast throws InvalidCastException for any other IUserSource implementation.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var databaseUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        // A missing user, a stored lock secret of null and a mismatch all return the same null, so
        // the caller cannot tell them apart.
        if (databaseUser == null || databaseUser.LockSecret == null || !LockSecretMatches(TripleDesCipher.Decrypt(databaseUser.LockSecret), manicTimeUser.LockSecret))
        {
            return null;
        }

        // The password is stored only as a hash, while the token and cookie secret are encrypted
        // so they can later be decrypted.
        var token = _passwordHasher.HashPassword(manicTimeUser.Password);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        databaseUser = databaseUser.Unlock(token, TripleDesCipher.Encrypt(manicTimeUser.Token), cookieSecret);
        databaseUser = await _userDatabase.SaveAsync(databaseUser, cancellationToken).ConfigureAwait(false);

        return databaseUser;
    }

    private static bool LockSecretMatches(string? storedSecret, string providedSecret)
    {
        if (storedSecret == null)
        {
            return false;
        }

        // FixedTimeEquals compares byte spans without stopping at the first differing byte and
        // returns false when the lengths differ, so "abc" against "abd" is false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
    }
}
