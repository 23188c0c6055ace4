/*
 * Deletes a user and the data tied to them, ending with the user record itself. The first steps
 * run inside a context scope built for that user: timelines, server roles, leaves, notifications
 * and annual leave allowances are removed there. After the scope closes, the user is taken out of
 * teams, and their custom work time settings, screenshots, user-scoped settings and email report
 * entries are removed. Assignments are handled by one of two branches depending on the
 * multitenancy setting.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.DependencyInjection;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

#nullable enable

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
	{
		using var profilingTask = Profiler.Task("UserService.RemoveAllUserReferences", null);
		
		// The user context uses an unset authorization token and the user's settings scope, and it
		// is disposed before the team step, so every later call runs outside it.
		using (var userContextScope = _userContextScopeFactory.Create(
			new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
		{
			await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
			await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
			await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
			await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

			var allowedAnnualLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// ToArray takes a fixed list of this user's allowances before any of them are deleted.
			foreach (var annualLeave in allowedAnnualLeaves.Where(x => x.UserId == user.UserId).ToArray())     	
				await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false); // Do not cancel.

			// With multitenancy on, leave types, tag combination lists and every assignment are
			// cleared through tenant-level calls inside the user context. The later branch does
			// not run in that case.
			if (_multitenancySettings.Enabled)
			{
				await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
				await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
				using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
				{
					assignmentUpdater.DeleteAll();
					await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			}
		}

		var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		foreach (var team in teams)
		{
			// Only teams that list the user as a member are saved again, with the team that
			// RemoveMember returns.
			if (team.Members.Any(x => x.UserId == user.UserId))
				await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
		}

		await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

		await _screenshotsDiagnosticsService
			.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken)
			.ConfigureAwait(false);

		// Every root key in the "User" scope for this user's id is deleted, then the batch is
		// committed together.
		using (var settingsUpdater = await _globalAppSettings
			       .GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken)
			       .ConfigureAwait(false))
		{
			foreach (var rootKey in settingsUpdater.GetAllRootKeys())
				settingsUpdater.Delete(rootKey);

			await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
		}

		// Email reports are global settings, so their garbage is collected in the global scope.
		using (var globalSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
		{
			globalSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

			await globalSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
		}
		
		if (!_multitenancySettings.Enabled)
		{
			// Without multitenancy, only assignments whose UserId matches are deleted.
			using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
			{
				assignmentUpdater.DeleteRange(a => a.UserId == user.UserId);
				await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		// The user record goes last, after every reference step above has finished.
		await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
	}
}
