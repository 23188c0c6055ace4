using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own container and database.
/// </summary>
public class UserServiceTests
{
    private readonly IContainer _container = TestContainer.Create();

    private IUserService Users => _container.Resolve<IUserService>();
    private IUserDatabase Database => _container.Resolve<IUserDatabase>();

    /// <summary>
    /// An 8-character random local part keeps usernames unique across calls. The default lock
    /// secret is "lock".
    /// </summary>
    public static ManicTimeUser Source(string name = null, bool admin = false, string lockSecret = "lock")
        => new((name ?? Guid.NewGuid().ToString("N")[..8]) + "@example.com", "Display", lockSecret: lockSecret) { IsAdmin = admin };

    [Fact]
    public async Task CreateUserGivesAdminOrSettingsRoleAndKeepsTheLockSecret()
    {
        var roles = await _container.Resolve<ServerRoleDatabase>().GetAllAsync(default);

        var admin = await Users.CreateUserAsync(Source(admin: true), default);
        var plain = await Users.CreateUserAsync(Source(), default);

        // Admin sources get the Admin role. Other users get the role named by
        // users.roleToAssignForNewUsers, which is "Everyone" here.
        Assert.Equal(roles.Single(r => r.Name == ServerRole.Admin).Id, admin.RoleId);
        Assert.Equal(roles.Single(r => r.Name == "Everyone").Id, plain.RoleId);
        // The lock secret is stored encrypted and must decrypt back to the value supplied.
        Assert.Equal("lock", TripleDesCipher.Decrypt(plain.LockSecret));
        Assert.False(plain.IsArchived);
    }

    [Fact]
    public async Task CreateUserRefusesBadArgumentsAndMissingRoles()
    {
        // A null lock secret and a username that is not an email address are both refused.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Source(lockSecret: null), default));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(new ManicTimeUser("not-an-email", lockSecret: "lock"), default));

        // A whitespace-only role name counts as empty.
        await SetRoleForNewUsersAsync(" ");
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => Users.CreateUserAsync(Source(), default));
        Assert.Contains("cannot be empty", empty.Message);

        await SetRoleForNewUsersAsync("Missing");
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Users.CreateUserAsync(Source(), default));
        Assert.Contains("(Missing) not found", missing.Message);
    }

    [Fact]
    public async Task CreateUserArchivesUsersPastTheLicenceLimit()
    {
        // This container allows six non-archived users. The seventh is created archived rather
        // than refused.
        for (var i = 0; i < 6; i++)
            Assert.False((await Users.CreateUserAsync(Source(), default)).IsArchived);

        Assert.True((await Users.CreateUserAsync(Source(), default)).IsArchived);
    }

    [Fact]
    public async Task GetOrCreateFindsExistingUsersAndMakesAMissingOneOnceUnderRace()
    {
        var existing = await Users.CreateUserAsync(Source(), default);
        var source = Source();

        // Five concurrent calls for the same missing user must produce exactly one user row.
        var results = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => Task.Run(() => Users.GetOrCreateUserAsync(source, default))));
        var both = await Users.GetOrCreateUsersAsync([new ManicTimeUser(existing.Username), source], default);

        Assert.Single(results.Select(r => r.User.UserId).Distinct());
        Assert.Single(await Database.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(UserTypes.Manictime, source.Username), default));
        // Results come back in input order. An existing user is found by username alone.
        Assert.Equal(new[] { existing.UserId, results[0].User.UserId }, both.Select(u => u.UserId));
    }

    [Fact]
    public async Task PasswordResetUnlockLockAndForget()
    {
        var user = await Users.CreateUserAsync(Source(), default);
        // Forgetting clears the password to EmptyPasswordHash and stores the reset secret.
        Assert.Equal(PasswordHasher.EmptyPasswordHash, (await Users.ForgetPasswordAsync(new ManicTimeUser(user.Username, passwordResetSecret: "reset"), default)).Password);

        // A wrong secret returns null instead of throwing.
        Assert.Null(await Users.ResetPasswordAsync(new ManicTimeUser(user.Username, null, "p1", "t", "c", passwordResetSecret: "wrong"), default));
        var reset = await Users.ResetPasswordAsync(new ManicTimeUser(user.Username, null, "p1", "t", "c", passwordResetSecret: "reset"), default);
        Assert.True(new PasswordHasher().VerifyPassword(reset.Password, "p1"));
        // The secret works only once; reusing it returns null. Supplying no secret at all throws.
        Assert.Null(await Users.ResetPasswordAsync(new ManicTimeUser(user.Username, null, "p1", "t", "c", passwordResetSecret: "reset"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ResetPasswordAsync(new ManicTimeUser(user.Username, password: "p1"), default));

        // Unlocking needs the lock secret given at creation and clears it on success.
        Assert.Null(await Users.UnlockUserAsync(new ManicTimeUser(user.Username, null, "p2", "t", "c", "wrong"), default));
        var unlocked = await Users.UnlockUserAsync(new ManicTimeUser(user.Username, null, "p2", "t", "c", "lock"), default);
        Assert.Null(unlocked.LockSecret);
        Assert.True(new PasswordHasher().VerifyPassword(unlocked.Password, "p2"));

        Assert.False((await Users.LockUserAsync(new ManicTimeUser(user.Username), default)).IsActive);
    }

    [Fact]
    public async Task ChangeEmailMailErrorPrimaryTeamDeactivateAndDelete()
    {
        var user = await Users.CreateUserAsync(Source(), default);
        await Users.ResetPasswordHardAsync(new ManicTimeUser(user.Username, null, "p", "t", "c"), default);
        await Users.ChangeUserEmailAsync(user.UserId, "new@example.com", default);
        var changed = (await Database.GetUsersAsync(default, user.UserId)).Single();
        // For ManicTime users, username, key and email all follow the new address, and the token
        // is regenerated.
        Assert.Equal(("new@example.com", "new@example.com", "new@example.com"), (changed.Username, changed.UserKey, changed.Email));
        Assert.NotEqual("t", TripleDesCipher.Decrypt(changed.Token));
        // Unknown ids fail in different ways: changing email throws NotFoundException, setting a
        // mail error throws ArgumentException, and setting a primary team returns null.
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(999, "x@example.com", default));

        await Users.SetMailErrorAsync(user.UserId, "bounced");
        Assert.Equal("bounced", (await Database.GetUsersAsync(default, user.UserId)).Single().MailError);
        await Assert.ThrowsAsync<ArgumentException>(() => Users.SetMailErrorAsync(999, "x"));
        var windows = await Database.CreateAsync(new ServerUser { UserType = UserTypes.Windows, UserKey = "S-1", Username = "DOMAIN\\w" }, default);
        // Mail errors are accepted only for ManicTime users.
        Assert.Equal("Invalid user type", (await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(windows.UserId, "x"))).Message);
        await Users.ChangeUserEmailAsync(windows.UserId, "w@example.com", default);
        // For Windows users, only the email changes. The username stays as it was.
        Assert.Equal(("DOMAIN\\w", "w@example.com"), (await Database.GetUsersAsync(default, windows.UserId)).Select(u => (u.Username, u.Email)).Single());

        Assert.Equal(7, (await Users.SetPrimaryTeamAsync(user.UserId, 7)).PrimaryTeamId);
        Assert.Null(await Users.SetPrimaryTeamAsync(999, 7));

        Assert.False((await Users.DeactivateUserAsync(changed, default)).IsActive);
        // DeactivateAsync marks a Windows user as deleted. RemoveAllDeletedUserReferencesAsync
        // then removes the row.
        Assert.True((await Users.DeactivateAsync(windows, default)).IsDeleted);
        await Users.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Empty(await Database.GetUsersAsync(default, windows.UserId));

        await Users.DeleteAsync(user.UserId, default);
        Assert.Empty(await Database.GetUsersAsync(default, user.UserId));
    }

    [Fact]
    public async Task RenameDuplicateUsernamesKeepsOneNameAndRenamesTheOthers()
    {
        // The names differ only in case. The first one created keeps its name; the others get
        // _old, then _old1.
        foreach (var name in new[] { "dup@example.com", "DUP@example.com", "Dup@example.com" })
            await Database.CreateAsync(new ServerUser { Username = name, UserKey = Guid.NewGuid().ToString() }, default);

        await Users.RenameDuplicateUsernames(default);

        var names = (await Database.GetAllUsersAsync(default)).Select(u => u.Username).ToArray();
        Assert.Equal(new[] { "dup@example.com", "DUP@example.com_old", "Dup@example.com_old1" }, names);

        // Windows duplicates are handled only under Windows authentication, with a finder that
        // resolves the names.
        for (var i = 0; i < 2; i++)
            await Database.CreateAsync(new ServerUser { Username = "DOMAIN\\same", UserKey = "S-" + i }, default);
        using (var updater = await _container.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("authentication.type", "Windows");
            await updater.CommitAsync();
        }
        // UserService is registered again in the child scope so the instance resolved here gets
        // the stub finder.
        using var scope = _container.BeginLifetimeScope(b =>
        {
            b.RegisterInstance<IWindowsUserFinder>(new DirectoryWithEveryName());
            b.RegisterType<UserService>().As<IUserService>();
        });

        await scope.Resolve<IUserService>().RenameDuplicateUsernames(default);

        names = (await Database.GetAllUsersAsync(default)).Select(u => u.Username).ToArray();
        // The first three users come from the earlier part of this test, so they are skipped.
        Assert.Equal(new[] { "DOMAIN\\same", "DOMAIN\\same_old" }, names[3..]);
    }

    /// <summary>
    /// Every name resolves to the same security id, and lookup by id finds nothing.
    /// </summary>
    private class DirectoryWithEveryName : IWindowsUserFinder
    {
        public WindowsUser Find(string username) => new("S-1-5-21-1", username);
        public WindowsUser FindBySecurityId(string securityIdentifier) => null;
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken) => Task.FromResult<UserDetails>(null);
    }

    [Fact]
    public async Task AllowedOperationsFollowEachRule()
    {
        var builtIn = await Database.CreateAsync(new ServerUser { UserType = UserTypes.Manictime, UserKey = "b", IsActive = true }, default);
        var other = await Database.CreateAsync(new ServerUser { UserType = UserTypes.Manictime, UserKey = "o", IsActive = true }, default);
        var windows = await Database.CreateAsync(new ServerUser { UserType = UserTypes.Windows, UserKey = "S-1", IsActive = true }, default);
        var hammerhead = await Database.CreateAsync(new ServerUser { UserType = UserTypes.Windows, UserKey = "S-2", IsHammerhead = true, IsActive = true }, default);
        var deleted = await Database.CreateAsync(new ServerUser { UserType = UserTypes.Manictime, UserKey = "d", IsDeleted = true }, default);

        async Task<ServerUserOperation[]> Allowed(ServerUser user, ServerUser current)
            => (await Users.GetAllowedOperationsAsync(user, current.UserId)).Order().ToArray();

        Assert.Equal([ServerUserOperation.View, ServerUserOperation.ChangeEmail], await Allowed(builtIn, builtIn));
        Assert.Empty(await Allowed(other, builtIn));
        Assert.Equal([ServerUserOperation.View], await Allowed(windows, windows));
        Assert.Empty(await Allowed(other, windows));
        // A Hammerhead user may reset another user's password and may delete Windows users. A
        // deleted current user gets nothing.
        Assert.Equal([ServerUserOperation.ResetPassword], await Allowed(other, hammerhead));
        Assert.Equal([ServerUserOperation.Delete], await Allowed(windows, hammerhead));
        Assert.Empty(await Allowed(builtIn, deleted));
        Assert.True(await Users.CheckAllowedOperationsAsync(windows, hammerhead.UserId, ServerUserOperation.Delete));
        Assert.True(await Users.UserHasAllowedOperationAsync(builtIn.UserId, builtIn, ServerUserOperation.ChangeEmail, default));

        // Once three more active users exist, a user's own ChangeEmail is withdrawn and only View
        // remains.
        for (var i = 0; i < 3; i++)
            await Database.CreateAsync(new ServerUser { UserKey = "x" + i, IsActive = true }, default);
        Assert.Equal([ServerUserOperation.View], await Allowed(builtIn, builtIn));
        Assert.False(await Users.UserHasAllowedOperationAsync(builtIn.UserId, builtIn, ServerUserOperation.ChangeEmail, default));
    }

    private async Task SetRoleForNewUsersAsync(string role)
    {
        using var updater = await _container.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set("users.roleToAssignForNewUsers", role);
        await updater.CommitAsync();
    }
}
