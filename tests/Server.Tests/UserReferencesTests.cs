using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Covers user removal, visibility of other users, timeline error messages and cleanup of email
/// reports.
/// </summary>
public class UserReferencesTests
{
    /// <summary>
    /// Builds an email report owned by a team or a user, with optional recipients. The other
    /// settings are fixed because no test here depends on them.
    /// </summary>
    private static EmailReportSettings Report(int id, int? teamId, int? userId, int[] recipientIds = null)
        => new(id, teamId, userId, false, true, false, false, [], recipientIds, null, null, 0, null);

    /// <summary>
    /// Runs once without and once with multitenancy, because the two modes are expected to remove
    /// different amounts of shared data.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoveAllUserReferencesRemovesEverythingOfTheUserThenTheUser(bool multitenancy)
    {
        var container = TestContainer.Create(s => s["multitenancy"] = new JObject { ["enabled"] = multitenancy });
        var users = container.Resolve<IUserDatabase>();
        var user = await users.CreateAsync(new ServerUser { UserKey = "gone", IsActive = true }, default);
        var other = await users.CreateAsync(new ServerUser { UserKey = "kept", IsActive = true }, default);

        await container.Resolve<ITimelineService>().SaveTimelineAsync(new Timeline { TimelineKey = "t1", OwnerId = user.UserId }, default);
        await container.Resolve<ITimelineService>().SaveTimelineAsync(new Timeline { TimelineKey = "t2", OwnerId = other.UserId }, default);
        var roles = container.Resolve<ServerRoleDatabase>();
        // Assumes the container seeds at least one role. Both users are put in it so the test can
        // check that only the removed user is taken out.
        var role = (await roles.GetAllAsync(default))[0];
        role.UserIds = [user.UserId, other.UserId];
        await roles.SaveAsync(role, default);
        await container.Resolve<LeaveService>().SaveAsync(new Leave(0, user.UserId, 1, default, default), default);
        await container.Resolve<LeaveTypeDatabase>().SaveAsync(new LeaveType(0, "Holiday"), default);
        await container.Resolve<NotificationService>().SaveAsync(new Notification(0, user.UserId, "n"), default);
        await container.Resolve<AnnualLeaveDatabase>().SaveAsync(new AnnualLeave(0, user.UserId, 2026, 20), default);
        await container.Resolve<AnnualLeaveDatabase>().SaveAsync(new AnnualLeave(0, other.UserId, 2026, 20), default);
        await container.Resolve<TeamDatabase>().SaveAsync(new Team(0, "T", [new(user.UserId, []), new(other.UserId, [])]), default);
        await container.Resolve<TagCombinationListDatabase>().SaveAsync(new TagCombinationList(0, "L", []), default);
        await container.Resolve<AssignmentDatabase>().SaveAsync(new Assignment(0, user.UserId, null, 1, null), default);
        await container.Resolve<AssignmentDatabase>().SaveAsync(new Assignment(0, other.UserId, null, 1, null), default);
        // The screenshot folder is named by user id under ScreenshotsDir. Removal is expected to
        // delete the whole folder.
        var screenshots = Directory.CreateDirectory(Path.Combine(container.Resolve<ScreenshotsDiagnosticsService>().ScreenshotsDir, user.UserId.ToString()));
        var settings = container.Resolve<GlobalAppSettings>();
        using (var global = await settings.GetUpdaterForGlobalScopeAsync())
        {
            global.Set($"customWorkTimeSettings.{user.UserId}", new { enabled = true });
            // Report 1 is owned by the removed user and must disappear. Report 2 is owned by the
            // other user and must survive, with the removed user taken out of its recipients.
            GlobalAppSettingsExtensions.SetEmailReportingReports(global, [Report(1, null, user.UserId), Report(2, null, other.UserId, [user.UserId, other.UserId])]);
            await global.CommitAsync();
        }
        using (var userScope = await settings.GetUpdaterAsync([SettingsScopes.User(user.UserId)], null))
        {
            userScope.Set("theme", "dark");
            await userScope.CommitAsync();
        }

        await container.Resolve<IUserService>().RemoveAllUserReferences(user, default);

        Assert.Equal(new[] { "t2" }, (await container.Resolve<ITimelineService>().GetTimelinesAsync(default)).Select(t => t.TimelineKey));
        Assert.Equal(new[] { other.UserId }, (await roles.GetAllAsync(default))[0].UserIds);
        Assert.Empty(await container.Resolve<LeaveService>().GetAllAsync(default));
        Assert.Empty(await container.Resolve<NotificationService>().GetAllAsync(default));
        Assert.Equal(new[] { other.UserId }, (await container.Resolve<AnnualLeaveDatabase>().GetAllAsync(default)).Select(l => l.UserId));
        Assert.Equal(new[] { other.UserId }, (await container.Resolve<TeamDatabase>().GetAllAsync(default))[0].Members.Select(m => m.UserId));
        Assert.False(screenshots.Exists);
        Assert.Null(settings.GetSnapshot().Get<JToken>($"customWorkTimeSettings.{user.UserId}"));
        Assert.Null(settings.GetSnapshot(SettingsScopes.User(user.UserId)).Get<string>("theme"));
        var report = Assert.Single(GlobalAppSettingsExtensions.GetEmailReportingReports(settings.GetSnapshot()));
        Assert.Equal(new[] { other.UserId }, report.RecipientIds);
        // The user record itself must be gone after everything that refers to it.
        Assert.Empty(await users.GetUsersAsync(default, user.UserId));

        // With multitenancy, leave types, tag combination lists and every assignment are cleared,
        // including the other user's assignment. Without it, only the removed user's assignment
        // goes.
        Assert.Equal(multitenancy ? 0 : 1, (await container.Resolve<LeaveTypeDatabase>().GetAllAsync(default)).Length);
        Assert.Equal(multitenancy ? 0 : 1, (await container.Resolve<TagCombinationListDatabase>().GetAllAsync(default)).Length);
        Assert.Equal(multitenancy ? [] : new[] { other.UserId }, (await container.Resolve<AssignmentDatabase>().GetAllAsync(default)).Select(a => a.UserId));
    }

    [Fact]
    public async Task VisibleUsersDependOnViewUsersTeamsAndMultitenancy()
    {
        var container = TestContainer.Create();
        var users = container.Resolve<IUserDatabase>();
        var me = await users.CreateAsync(new ServerUser { UserKey = "me" }, default);
        var mate = await users.CreateAsync(new ServerUser { UserKey = "mate" }, default);
        var stranger = await users.CreateAsync(new ServerUser { UserKey = "stranger" }, default);
        await container.Resolve<TeamDatabase>().SaveAsync(new Team(0, "T", [new(me.UserId, [Operation.ViewUsers]), new(mate.UserId, [])]), default);
        int[] all = [me.UserId, mate.UserId, stranger.UserId];

        // Each call uses a new lifetime scope, so the current user and the token set here do not
        // carry over between calls or containers.
        async Task<int[]> Visible(IContainer c, int[] ids, params Operation[] operations)
        {
            using var scope = c.BeginLifetimeScope();
            scope.Resolve<IUserAccessor>().User = me;
            scope.Resolve<IAuthorizationTokenAccessor>().Token = new AuthorizationToken(operations);
            return (await scope.Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids)).Select(u => u.UserId).ToArray();
        }

        Assert.Equal(all, await Visible(container, all, Operation.ViewUsers));
        // Without ViewUsers in the token, only the current user and the team-mate are returned.
        // The stranger is left out.
        Assert.Equal(new[] { me.UserId, mate.UserId }, await Visible(container, all));
        // Null ids act like "all users", but an empty array gives an empty result. These two
        // inputs must stay distinct.
        Assert.Equal(new[] { me.UserId, mate.UserId }, await Visible(container, null));
        Assert.Empty(await Visible(container, []));

        // This is a fresh container with multitenancy enabled. There, even ViewUsers yields only
        // the current user.
        var tenant = TestContainer.Create(s => s["multitenancy"] = new JObject { ["enabled"] = true });
        Assert.Equal(new[] { me.UserId }, await Visible(tenant, all, Operation.ViewUsers));
    }

    [Fact]
    public async Task TimelineErrorMessageNamesOwnerDeviceAndSchemaOfAKnownTimeline()
    {
        var container = TestContainer.Create();
        var owner = await container.Resolve<IUserDatabase>().CreateAsync(new ServerUser { UserKey = "o", DisplayName = "Owner Name" }, default);
        await container.Resolve<ITimelineService>().SaveTimelineAsync(
            new Timeline { TimelineKey = "known", OwnerId = owner.UserId, DeviceName = "Laptop", Schema = new(new("ManicTime/Tags")) }, default);
        var helper = container.Resolve<ErrorHelper>();

        var known = await helper.CreateTimelineErrorMessageAsync(new Exception("boom"), "known", default);
        var unknown = await helper.CreateTimelineErrorMessageAsync(new Exception("boom"), "unknown", default);

        // A known key adds owner display name, device name and schema name to the prefix. An
        // unknown key gives only the key, with no failure.
        Assert.StartsWith("Error on timeline known, Owner Name, Laptop, ManicTime/Tags. ", known);
        Assert.StartsWith("Error on timeline unknown. ", unknown);
    }

    [Fact]
    public async Task EmailReportGarbageDropsAndTrimsReportsWithTheirStatesAndWritesNothingWithoutChange()
    {
        // Reports 1 and 2 belong to teams 10 and 20. Report 3 belongs to user 5. Report 4 has no
        // owner and lists users 5 and 6. Only reports 1 to 3 have states.
        var settings = new GlobalAppSettings(JObject.FromObject(new
        {
            emailReporting = new
            {
                reports = new[] { Report(1, 10, null), Report(2, 20, null), Report(3, null, 5), Report(4, null, null, [5, 6]) },
                states = new[] { new EmailReportStateWithLegacySettings(1, null, null, null), new EmailReportStateWithLegacySettings(2, null, null, null), new EmailReportStateWithLegacySettings(3, null, null, null) },
            },
        }));
        var logger = NullLogger.Instance;

        using var unchanged = await settings.GetUpdaterForGlobalScopeAsync();
        unchanged.CollectTeamEmailReportGarbage(new HashSet<int> { 10, 20 }, logger, TimeProvider.System);
        // Both teams still exist, so nothing changes and no root key may be written. A needless
        // write would show up here.
        Assert.Empty(unchanged.GetAllRootKeys());

        using var updater = await settings.GetUpdaterForGlobalScopeAsync();
        updater.CollectUserEmailReportGarbage(5, logger, TimeProvider.System);
        var reports = GlobalAppSettingsExtensions.GetEmailReportingReports(updater);
        // Removing user 5 drops report 3, which it owned, and trims report 4's recipients from [5,
        // 6] to [6].
        Assert.Equal(new[] { 1, 2, 4 }, reports.Select(r => r.Id));
        Assert.Equal(new[] { 6 }, reports.Single(r => r.Id == 4).RecipientIds);

        updater.CollectTeamEmailReportGarbage(new HashSet<int> { 20 }, logger, TimeProvider.System);
        // Team 10 is gone, so report 1 is dropped. Report 4 has no team and stays.
        Assert.Equal(new[] { 2, 4 }, GlobalAppSettingsExtensions.GetEmailReportingReports(updater).Select(r => r.Id));
        // Only state 2 remains. State 1 went with report 1, state 3 went with report 3 earlier,
        // and report 4 never had a state.
        Assert.Equal(new[] { 2 }, GlobalAppSettingsExtensions.GetEmailReportingStateReports(updater, TimeZoneInfo.Utc).Select(s => s.Id));
    }
}
