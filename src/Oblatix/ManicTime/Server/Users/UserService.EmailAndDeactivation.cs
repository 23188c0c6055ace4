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
			Oblatix.ManicTime.Shared.Users.ServerUser[] array = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			Oblatix.ManicTime.Shared.Users.ServerUser serverUser = array.SingleOrDefault();
			if (serverUser == null)
			{
				throw new NotFoundException($"User with id {userId} could not be found.");
			}

			serverUser = ((!(serverUser.UserType == "ManicTime")) ? ((!(serverUser.UserType == "Windows")) ? throw new UserNotFoundException() : serverUser.Update(serverUser.Username, serverUser.DisplayName, serverUser.UserKey, email)) : serverUser.Update(email, serverUser.DisplayName, email));
			if (serverUser.Password != null)
			{
				serverUser = serverUser.ResetPasswordHard(serverUser.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
			}

			await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);
			_logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
		}
	}

	public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
	{
		Oblatix.ManicTime.Shared.Users.ServerUser[] array = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		Oblatix.ManicTime.Shared.Users.ServerUser serverUser2 = array.SingleOrDefault();
		if (serverUser2 == null)
		{
			return null;
		}

		ServerUser serverUser3 = serverUser2.Deactivate();
		return await _userDatabase.SaveAsync(serverUser3, cancellationToken).ConfigureAwait(false);
	}

	public async Task<bool> UserHasAllowedOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
	{
		string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
		bool value = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		ServerUser[] activeUsers = await _userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		UsersAllowedOperationsBuilder usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, value), activeUsers);
		return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
	}
}
