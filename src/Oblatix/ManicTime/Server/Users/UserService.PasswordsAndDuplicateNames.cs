/*
 * Resets user passwords and renames duplicate usernames. Both reset paths check the required
 * fields, load the single user matching the given type and key, hash the new password, encrypt the
 * token and cookie secret with TripleDesCipher, and save the updated user. The plain reset also
 * requires the caller's reset secret to match the stored one, while the hard reset does not.
 * Duplicate renaming groups non-deleted users by username, ignoring case, keeps one user per group
 * and suffixes the rest with "_old".
 */
namespace Oblatix.ManicTime.Server.Users
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AppSettings;
    using Oblatix.ManicTime.Shared.Logging;
    using Oblatix.ManicTime.Shared.Profiling;
    using Oblatix.ManicTime.Shared.Users;

    public partial class UserService : IUserService
    {
        async Task<ServerUser> IUserService.ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (var _ = Profiler.Task("UserService.ResetPasswordAsync"))
            {
                // All four values must be non-null and non-empty, or an ArgumentException is
                // thrown before the database is touched.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("ResetPassword arguments are missing.");
                }

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault gives null when no user matches and throws when more than one
                // does.
                var user = users.SingleOrDefault();
                // Null is returned when the user is missing, has no stored reset secret, or the
                // decrypted stored secret differs from the supplied one.
                if (user?.PasswordResetSecret == null || !SecretsMatch(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
                {
                    return null;
                }

                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPassword(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool SecretsMatch(string expected, string actual)
        {
            // A null expected value gives false instead of throwing. FixedTimeEquals compares the
            // UTF-8 bytes in time that does not depend on where they first differ, and returns
            // false when the lengths differ.
            return expected != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
        }

        async Task<ServerUser> IUserService.ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (var _ = Profiler.Task("UserService.ResetPasswordHardAsync"))
            {
                // No reset secret is required here, so any existing user matching the type and key
                // can have their password replaced.
                if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                {
                    throw new ArgumentException("ResetPasswordHard arguments are missing.");
                }

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                if (user == null)
                {
                    return null;
                }

                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        async Task IUserService.RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using (var _ = Profiler.Task("UserService.RenameDuplicateUsernames"))
            {
                // Grouping ignores case, so "Ann" and "ann" fall into one group. Only groups with
                // two or more users are kept.
                var grouped = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                    .Where(x => !x.IsDeleted)
                    .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.ToArray())
                    .Where(x => x.Value.Length > 1);
                foreach (var (username, duplicates) in grouped)
                {
                    // The Windows user lookup runs only when the current settings snapshot names
                    // Windows authentication.
                    var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(username) : null;
                    // The kept user is the duplicate whose username matches the Windows username
                    // exactly, including case. Otherwise it is the first user in the group.
                    var activeUser = windowsUser != null ? duplicates.FirstOrDefault(x => x.Username == windowsUser.Username) ?? duplicates[0] : duplicates[0];
                    int count = 0;
                    foreach (var other in duplicates.Where(x => x != activeUser))
                    {
                        // The counter restarts for each group. With "Ann" kept, the duplicates
                        // "ann" and "ANN" become "ann_old" and then "ANN_old1", each keeping its
                        // own casing.
                        var newUsername = other.Username + "_old" + (count == 0 ? "" : count.ToString());
                        // Each rename is saved on its own, so renames saved before a failing save
                        // stay stored.
                        await _userDatabase.SaveAsync(other.Update(newUsername, other.DisplayName, other.UserKey, null), cancellationToken).ConfigureAwait(false);
                        ApplicationLog.WriteInfo($"User with id {other.UserId} renamed from {other.Username} to {newUsername}.");
                        count++;
                    }
                }
            }
        }
    }
}
