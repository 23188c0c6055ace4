using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To)
{
    public int Id { get; set; } = Id;
}

public record LeaveType(int Id, string Name)
{
    public int Id { get; set; } = Id;
}

public class LeaveService(DocumentDatabase documentDatabase) : DocumentStore<Leave>(documentDatabase)
{
    /// <summary>
    /// Removes only this user's leaves; leave types are left untouched.
    /// </summary>
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(l => l.UserId == userId, cancellationToken);
}

public class LeaveTypeDatabase(DocumentDatabase documentDatabase) : DocumentStore<LeaveType>(documentDatabase)
{
    /// <summary>
    /// The predicate matches every entry, so all leave types in the store are deleted.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteWhereAsync(_ => true, cancellationToken);
}
