/*
 * Changes a user's email, deactivates a stored user, and checks whether a user may perform an
 * operation, all through the shared user database. The email change loads the user by id, rebuilds
 * the record according to its user type, attaches new encrypted tokens when a password exists,
 * then saves. Deactivation looks the user up by type and key and saves the deactivated copy. The
 * operation check combines authentication type, license headroom and the stored users.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
	{
		using (Profiler.Task("UserService.ChangeUserEmailAsync"))
		{
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
			var serverUser = users.SingleOrDefault();
			if (serverUser == null)
			{
				throw new NotFoundException($"User with id {userId} could not be found.");
			}

			// ManicTime users get the email in the first and third arguments. Windows users keep
			// their username, display name and key, with the email passed fourth. Any other type
			// throws.
			serverUser = serverUser.UserType == "ManicTime" ? serverUser.Update(email, serverUser.DisplayName, email)
				: serverUser.UserType == "Windows" ? serverUser.Update(serverUser.Username, serverUser.DisplayName, serverUser.UserKey, email)
				: throw new UserNotFoundException();
			if (serverUser.Password != null)
			{
				// Keeps the existing password but passes two freshly generated, encrypted tokens.
				serverUser = serverUser.ResetPasswordHard(serverUser.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
			}

			// Uses CancellationToken.None, so once reached, the save ignores the caller's
			// cancellation.
			await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);
			_logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
		}
	}

	public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
		var storedUser = users.SingleOrDefault();
		if (storedUser == null)
		{
			// Returns null instead of throwing when no stored user matches.
			return null;
		}

		return await _userDatabase.SaveAsync(storedUser.Deactivate(), cancellationToken).ConfigureAwait(false);
	}

	public async Task<bool> UserHasAllowedOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
	{
		string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
		bool isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
		ServerUser[] activeUsers = await _userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false);
		var usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit), activeUsers);
		// True only when the requested operation is among those computed for this user.
		return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
	}
}
