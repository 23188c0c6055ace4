using Autofac;
using Oblatix.ManicTime.Server.Database.Locking;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Locking;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class BackgroundPartsTests
{
    /// <summary>
    /// Polls every 200 ms until the expected value appears or the deadline passes. It returns the
    /// last value read, so the caller's assertion fails on a timeout.
    /// </summary>
    private static async Task<int?> PrimaryTeamAfterAsync(IContainer container, int userId, int? expected, TimeSpan within)
    {
        var deadline = DateTime.UtcNow + within;
        int? primaryTeamId;
        do
        {
            await Task.Delay(200);
            primaryTeamId = (await container.Resolve<IUserDatabase>().GetUsersAsync(default, userId)).Single().PrimaryTeamId;
        } while (primaryTeamId != expected && DateTime.UtcNow < deadline);

        return primaryTeamId;
    }

    [Fact]
    public async Task FirstRunAfterStartGivesAPrimaryTeamToAUserWithoutOne()
    {
        var container = TestContainer.Create();
        var user = await container.Resolve<IUserDatabase>().CreateAsync(new ServerUser { UserKey = "u" }, default);
        // The team is written straight to DocumentDatabase rather than through TeamDatabase. Only
        // the scheduled run after start can then set the primary team, hence the 15 seconds.
        var team = await container.Resolve<DocumentDatabase>().UpdateAsync(new Team(0, "T", [new(user.UserId, [])]), default);

        Assert.Equal(team.Id, await PrimaryTeamAfterAsync(container, user.UserId, team.Id, TimeSpan.FromSeconds(15)));
    }

    [Fact]
    public async Task SavingATeamUpdatesPrimaryTeamsAndStopEndsTheScheduler()
    {
        var container = TestContainer.Create();
        var teams = container.Resolve<TeamDatabase>();
        var user = await container.Resolve<IUserDatabase>().CreateAsync(new ServerUser { UserKey = "u" }, default);
        // This earlier team's member entry carries a third argument, and the assertion below
        // expects the later team, not this one, to become primary.
        await teams.SaveAsync(new Team(0, "EnvironmentOnly", [new(user.UserId, [], "env")]), default);
        var team = await teams.SaveAsync(new Team(0, "T", [new(user.UserId, [])]), default);
        Assert.Equal(team.Id, await PrimaryTeamAfterAsync(container, user.UserId, team.Id, TimeSpan.FromSeconds(5)));

        await teams.SaveAsync(team.RemoveMember(user.UserId), default);
        Assert.Null(await PrimaryTeamAfterAsync(container, user.UserId, null, TimeSpan.FromSeconds(5)));

        // Once the services have stopped, saving the team again must leave the primary team null
        // for the whole 2 seconds.
        await container.Resolve<StartupServiceController>().StopAllServicesAsync(TimeSpan.FromSeconds(5), default);
        await teams.SaveAsync(team, default);
        Assert.Null(await PrimaryTeamAfterAsync(container, user.UserId, team.Id, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void GroupByPrimaryTeamDropsItemsWithoutAKnownPrimaryTeam()
    {
        var team = new Team(1, "T", []);
        // The null user, the user without a team and the user in unknown team 2 are dropped,
        // leaving two users under team 1.
        ServerUser[] users = [new() { PrimaryTeamId = 1 }, new() { PrimaryTeamId = 2 }, new(), null, new() { PrimaryTeamId = 1 }];

        var groups = users.GroupByPrimaryTeam(u => u, new Dictionary<int, Team> { [1] = team }).ToArray();

        var group = Assert.Single(groups);
        Assert.Same(team, group.Key);
        Assert.Equal(2, group.Count());
    }

    [Fact]
    public async Task KubernetesLockNamesThisMachineAndAsksTheApiWhetherItsOwnerIsAlive()
    {
        // The api answers pod names with these phases; "missing" has no entry.
        using var api = new KubernetesApiStandIn(new Dictionary<string, string>
        {
            ["running"] = "Running", ["pending"] = "Pending", ["succeeded"] = "Succeeded", ["failed"] = "Failed",
        });
        var home = Environment.GetEnvironmentVariable("HOME");
        var kubernetesApi = new KubernetesApi();
        var provider = new KubernetesDatabaseLockProvider(kubernetesApi);
        try
        {
            // HOME points at a temporary kubeconfig only while ListPodsAsync runs. It is restored
            // in finally so other tests see the real value.
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
            api.WriteKubeconfig(Environment.GetEnvironmentVariable("HOME")!);
            await kubernetesApi.ListPodsAsync(null);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
        string Lock(string pod) => $$"""{"PodName":"{{pod}}"}""";

        Assert.True(provider.IsLockOwnedByMe(provider.CreateLock()));
        // The machine name matches even when upper-cased, so the comparison ignores case.
        Assert.True(provider.IsLockOwnedByMe(Lock(Environment.MachineName.ToUpperInvariant())));
        Assert.False(provider.IsLockOwnedByMe(Lock("other")));
        Assert.False(provider.IsLockOwnedByMe(null));

        // Running and Pending count as alive. Succeeded, Failed, unknown pods and a null lock do
        // not.
        Assert.True(await provider.IsLockOwnerAliveAsync(Lock("running")));
        Assert.True(await provider.IsLockOwnerAliveAsync(Lock("pending")));
        Assert.False(await provider.IsLockOwnerAliveAsync(Lock("succeeded")));
        Assert.False(await provider.IsLockOwnerAliveAsync(Lock("failed")));
        Assert.False(await provider.IsLockOwnerAliveAsync(Lock("missing")));
        Assert.False(await provider.IsLockOwnerAliveAsync(null));

        // The default test container registers no lock provider.
        Assert.False(TestContainer.Create().IsRegistered<IDatabaseLockProvider>());
    }
}
