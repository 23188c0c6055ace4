using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The process-wide application log; entries go to the writer the start sets, or nowhere before
/// that.
/// </summary>
public static class ApplicationLog
{
    private const string Category = "Application";

    public static FileLoggerWriter Writer { get; set; }

    public static void WriteInfo(string message) => Writer?.Write(LogLevel.Information, Category, message);

    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(format, args));

    public static void WriteInfo(LogEntry entry) => WriteInfo(entry.ToString());

    public static void WriteError(string message) => Writer?.Write(LogLevel.Error, Category, message);

    public static void WriteError(Exception exception) => Writer?.Write(LogLevel.Error, Category, exception.Message, exception);
}
