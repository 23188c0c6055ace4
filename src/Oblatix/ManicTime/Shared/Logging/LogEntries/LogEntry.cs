namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public abstract record LogEntry;

public record ApplicationStopLogEntry : LogEntry
{
    public override string ToString() => "Application stopped.";
}
