using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Keeps roles as documents. A new store gets the admin role and the role that settings name for
/// new users.
/// </summary>
public class ServerRoleDatabase : DocumentStore<ServerRole>, IDocumentDatabase
{
    private readonly IGlobalAppSettingsSnapshot _settings;

    public ServerRoleDatabase(DocumentDatabase documentDatabase, IGlobalAppSettingsSnapshot settings)
        : base(documentDatabase)
    {
        _settings = settings;
    }

    void IDocumentDatabase.Configure()
    {
        DocumentDatabase.Configure(Configuration);
        if (GetAllAsync(CancellationToken.None).GetAwaiter().GetResult().Length > 0)
            return;

        SaveAsync(new ServerRole { Name = ServerRole.Admin, Operations = Enum.GetValues<Operation>() }, CancellationToken.None).GetAwaiter().GetResult();
        SaveAsync(new ServerRole
        {
            Name = new AppSettingsValues(_settings).RoleToAssignForNewUsers,
            Operations = [Operation.UiAccess, Operation.ApiAccess, Operation.UiReportsAccess],
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task<ServerRole> GetByNameAsync(string name, CancellationToken cancellationToken)
        => (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(r => r.Name == name);

    /// <summary>
    /// The roles that the user has: the one the user record names and those that list the user.
    /// </summary>
    public async Task<ServerRole[]> GetForUserAsync(int userId, int roleId, CancellationToken cancellationToken)
        => (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.Id == roleId || r.UserIds.Contains(userId)).ToArray();

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var role in (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(r => r.UserIds.Contains(userId)))
        {
            role.UserIds = role.UserIds.Where(id => id != userId).ToArray();
            await SaveAsync(role, cancellationToken).ConfigureAwait(false);
        }
    }
}
