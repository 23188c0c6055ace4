using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes the application log and every ILogger entry to a daily file in the logs folder.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly DailyRollingFile _file;

    public FileLoggerWriter(string logsDir, int daysToKeep = 30)
    {
        _file = new DailyRollingFile(Path.Combine(logsDir, "Server.log"), daysToKeep);
    }

    public string CurrentFilePath => _file.GetFilePath(DateTime.Now.Date);

    public void Write(LogLevel level, string category, string message, Exception exception = null)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {category}: {message}";
        _file.WriteLine(exception == null ? line : line + Environment.NewLine + exception);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (IsEnabled(logLevel))
                writer.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
