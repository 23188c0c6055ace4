using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId, int Year, double Days)
{
    /// <summary>
    /// Id alone can be set after construction; the other members stay init-only.
    /// </summary>
    public int Id { get; set; } = Id;
}

public class AnnualLeaveDatabase(DocumentDatabase documentDatabase) : DocumentStore<AnnualLeave>(documentDatabase);
