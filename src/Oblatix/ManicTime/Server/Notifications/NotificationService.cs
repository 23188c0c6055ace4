using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId, string Text)
{
    public int Id { get; set; } = Id;
}

public class NotificationService(DocumentDatabase documentDatabase) : DocumentStore<Notification>(documentDatabase)
{
    /// <summary>
    /// Removes every notification of the given user and returns the deletion's task.
    /// </summary>
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => DeleteWhereAsync(n => n.UserId == userId, cancellationToken);
}
