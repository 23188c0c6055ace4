/*
 * A process-wide command log: Log stamps each entry with the time, process id and thread id, adds
 * a stack trace at the highest level, and queues the entry. Enable sets the level, opens a daily
 * rolling file and starts one background consumer that writes each queued entry as a JSON line.
 * Until Enable runs, and again after the consumer stops, the level is None and Log discards
 * entries. The consumer stops after more than ten consecutive write failures, and
 * HandleLoggingEnded then resets the level to None.
 */
using System.Collections.Concurrent;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.TimeProviders;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public static class DatabaseCommandLog
    {
        private static readonly BlockingCollection<DatabaseCommandLogEntry> _entries
                = new BlockingCollection<DatabaseCommandLogEntry>();

        private static readonly int _processId = Environment.ProcessId;

        /// <summary>
        /// This counter is separate from the sequence that DatabaseCommandLogContext uses for its
        /// CommandIndex values.
        /// </summary>
        private static int _commandIndex;

        private static DailyRollingFile _file;

        public static DatabaseCommandLoggingLevel LoggingLevel { get; private set; }

        public static int GetNextCommandIndex()
        {
            // Interlocked keeps the values unique across threads; the first call returns 1.
            return Interlocked.Increment(ref _commandIndex);
        }

        public static void Log(DatabaseCommandLogEntry entry)
        {
            // Entries are dropped without being stamped or queued while logging is off.
            if (LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }

            entry.Time = Clock.Now();
            entry.ProcessId = _processId;
            entry.ThreadId = Thread.CurrentThread.ManagedThreadId;

            if (LoggingLevel == DatabaseCommandLoggingLevel.CommandsAndStackTraces)
            {
                // The stack trace is captured on the calling thread, so it shows the path that
                // issued the command rather than the consumer's path.
                entry.StackTrace = Environment.StackTrace;
            }

            _entries.Add(entry);
        }

        public static void Enable(string filePath, DatabaseCommandLoggingLevel loggingLevel)
        {
            // Calling Enable while logging is active throws; once the consumer has stopped and the
            // level is back to None, it can be called again.
            if (LoggingLevel != DatabaseCommandLoggingLevel.None)
            {
                throw new InvalidOperationException("Already enabled");
            }

            // Asking for None is a no-op and starts no consumer.
            if (loggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }

            LoggingLevel = loggingLevel;
            _file = new DailyRollingFile(filePath, 1);

            Task.Factory.StartNew(() =>
            {
                var exceptionCount = 0;

                // The enumeration blocks while the queue is empty; nothing in this class calls
                // CompleteAdding, so the loop ends only through the break or an exception.
                foreach (var entry in _entries.GetConsumingEnumerable())
                {
                    try
                    {
                        _file.WriteLine(
                                JsonSerializer.Serialize(
                                        entry));

                        // The reset makes the limit count only consecutive failures; the eleventh
                        // failure in a row ends the loop.
                        exceptionCount = 0;
                    }
                    catch (Exception ex)
                    {
                        exceptionCount++;

                        if (exceptionCount > 10)
                        {
                            ApplicationLog.WriteError("Too many database command log errors.");
                            break;
                        }

                        // Failures below the limit are logged one by one, and the entry that
                        // failed is skipped.
                        ApplicationLog.WriteError(ex);
                    }
                }
            }).ContinueWith(HandleLoggingEnded);

            ApplicationLog.WriteInfo("Database command log enabled ({0})", LoggingLevel);
        }

        private static void HandleLoggingEnded(Task task)
        {
            // After this, Log drops new entries; entries already queued are not written.
            LoggingLevel = DatabaseCommandLoggingLevel.None;

            if (task.Exception != null)
            {
                ApplicationLog.WriteError(task.Exception);
            }

            ApplicationLog.WriteInfo("Database command log disabled");
        }
    }
}
