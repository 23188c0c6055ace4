/*
 * Finds or creates server user records for incoming user sources, and passes deletion, password
 * reset, locking and Active Directory updates through to the user database or to other members of
 * this partial class. GetOrCreateUsersAsync calls GetOrCreateUserAsync for each source. That
 * method looks the user up through GetAsync and, when nothing is found, takes a per-username lock
 * and calls CreateUserAsync. CreateUserAsync validates the source, picks a server role, computes
 * team eligibility and archives the new record when the license limit is reached, before storing
 * it.
 */
using System.Runtime.Versioning;
using Autofac;
using Oblatix.ManicTime.Server.DependencyInjection;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.TimeUnits;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Plugins;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Keyed async lock used only by GetOrCreateUserAsync. The key is the lowercased username, so
    /// sources whose usernames differ only by case share one lock.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory ;
    private readonly TimeProvider _timeProvider;
    private readonly LicenseEvaluator _licenseReader;

    public bool CanEditUsers => true;

    public UserService(IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // The license evaluator is resolved once here from the service provider rather than taken
        // as a parameter. GetRequiredService throws if it is not registered, so construction fails
        // in that case.
        _licenseReader = serviceProvider.GetRequiredService<LicenseEvaluator>();
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        await UpdateNamesFromActiveDirectory(users, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // The call goes through the IUserService interface, so the interface's
        // RenameDuplicateUsernames member runs rather than a class member of that name.
        await ((IUserService)this).RenameDuplicateUsernames(cancellationToken);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        // Results keep the order of the sources, minus any skipped ones. An empty input gives an
        // empty array.
        List<ServerUser> users = [];

        foreach (IUserSource source in userSources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            GetOrCreateUserResult result = await GetOrCreateUserAsync(source, cancellationToken);
            // Users whose result is marked Disabled are left out of the returned array rather than
            // causing an error.
            if (result.Disabled)
            {
                continue;
            }
            users.Add(result.User);
        }

        return users.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Loops until a user is either found or created. A null from CreateUserAsync leads to
        // another lookup and attempt, not a null result.
        while (true)
        {
            var user = await GetAsync(userSource, cancellationToken);
            var now = _timeProvider.GetLocalNow().Date.ToManicTimeDateTime();
            if (user != null)
            {
                var response = new GetOrCreateUserResult
                {
                    User = user,
                };
                // For a Windows source, each flag records whether the stored value differs from
                // the one the source reports, using ordinal string comparison. For example, stored
                // "Smith" against reported "smith" sets LastNameNeedsValidation. For other sources
                // all three flags keep their defaults.
                if (userSource is IWindowsUser windowsUser)
                {
                    response.EmailNeedsValidation = user.Email != windowsUser.UserEmailAddress;
                    response.FirstNameNeedsValidation = user.FirstName != windowsUser.FirstName;
                    response.LastNameNeedsValidation = user.LastName != windowsUser.LastName;
                }

                _logger.BelongsToHierarchyRootTeam(user.BelongsToHierarchyRootTeam());

                return response;
            }

            // Creation for one username, compared without case, runs under a single lock holder at
            // a time. Cancellation is checked again after the wait, since acquiring the lock may
            // take a while.
            using (await _getOrCreateUserLock.LockAsync(userSource.Username.ToLower(), cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                user = await CreateUserAsync(userSource, cancellationToken);
                if (user != null)
                {
                    _logger.UserCreated(user.DisplayName);

                    return new GetOrCreateUserResult
                    {
                        User = user,
                    };
                }
            }
        }
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // A direct username lookup is tried first. GetOrRedirectUserAsync is consulted only when
        // that lookup returns null.
        var user = await _userDatabase.GetByUsernameAsync(userSource.Username, cancellationToken)
                   ?? await GetOrRedirectUserAsync(userSource.Username, cancellationToken);

        if (user != null)
        {
            _logger.UserFoundInDatabase(user.DisplayName);

            return user;
        }
        else
        {
            _logger.UserNotFound(userSource.Username);

            return null;
        }
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        using var profilingTask = Profiler.Task("UserService.CreateUserAsync");
        var manicTime = manicTimeUser as ManicTimeUser;
        // Only ManicTimeUser sources are validated here. Each one needs a non-empty lock secret, a
        // non-empty username and an email that passes ValidateEmail. Other source types skip these
        // checks.
        if (manicTime != null && (string.IsNullOrEmpty(manicTime.LockSecret) || string.IsNullOrEmpty(manicTime.Username) || !manicTime.ValidateEmail()))
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        ServerRole? role;
        // Admin sources always get the built-in admin role. Everyone else gets the role named in
        // the RoleToAssignForNewUsers setting. Either way, a role missing from the database throws
        // instead of creating a user without a role.
        if (manicTimeUser.IsAdmin)
        {
            role = await _serverRoleDatabase.GetByNameAsync(ServerRole.Admin, cancellationToken);
            if (role == null)
            {
                throw new InvalidOperationException("Required admin role not found in the server role database.");
            }
        }
        else
        {
            var roleNameToAssign = _globalAppSettings.AppSettings.RoleToAssignForNewUsers;
            // This check runs before the database lookup, so a blank setting gives its own error
            // message rather than a "role not found" one.
            if (string.IsNullOrWhiteSpace(roleNameToAssign))
            {
                throw new InvalidOperationException("New user role cannot be empty or consist of whitespace only.");
            }
                
            role = await _serverRoleDatabase.GetByNameAsync(roleNameToAssign, cancellationToken);
            if (role == null)
            {
                throw new InvalidOperationException($"Required desktop client role ({roleNameToAssign}) not found in the server role database.");
            }
        }
            
        // The updater is built for the current local time, so team eligibility is evaluated as of
        // the moment of creation.
        var assignmentUpdater = _assignmentUpdaterFactory.Create(_timeProvider.GetLocalNow().ToManicTimeDateTime());
        var eligibleUsersWithoutTeams = await _tagCombinationListDatabase.TryGetEligibleUsersWithoutTeamsAsync(assignmentUpdater, cancellationToken);
        // New users start active, with recording on, permission to edit their own tags and empty
        // expected work hours. The lock secret is stored encrypted for ManicTimeUser sources and
        // left null for all other sources.
        var serverUser = new ServerUser
        {
            UserType = manicTimeUser.UserType,
            UserKey = manicTimeUser.UserKey,
            Username = manicTimeUser.Username,
            Email = manicTimeUser.UserEmailAddress,
            FirstName = manicTimeUser.FirstName,
            LastName = manicTimeUser.LastName,
            RoleId = role.Id,
            EditOwnTags = true,
            IsActive = true,
            ExpectedWorkHoursByDay = new NullableExpectedWorkHoursSettings(),
            RecordingIsEnabled = true,
            EligibleUsersWithoutTeams = eligibleUsersWithoutTeams,
            LockSecret = manicTime == null ? null : TripleDesCipher.Encrypt(manicTime.LockSecret),
        };
        // When the license limit is already reached, the user is still created, but the archived
        // copy is stored instead of the active one.
        if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            serverUser = serverUser.Archive();
        }

        // The stored record comes back from the database, so values the database assigns are taken
        // from there.
        return await _userDatabase.CreateAsync(serverUser, cancellationToken);
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Locking sets the user inactive through SetActiveAsync. It returns null when
        // SetActiveAsync does.
        return await SetActiveAsync(user, false, cancellationToken);
    }
        
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        // The caller's object is changed in place. After this call its Password holds the
        // empty-password hash even if the database call fails.
        manicTimeUser.Password = PasswordHasher.EmptyPasswordHash;
            
        return await _userDatabase.ForgetPasswordAsync(manicTimeUser, cancellationToken);
    }
}
