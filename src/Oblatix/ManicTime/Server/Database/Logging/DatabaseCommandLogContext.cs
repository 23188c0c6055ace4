/*
 * A per-command logging scope. Create returns one shared no-op context while logging is off;
 * otherwise the new context immediately logs a start entry with the command text, and with its
 * parameters when an IDbCommand is given. The caller records rows affected or an error through the
 * setters. Dispose then logs a completion entry with the same CommandIndex, the elapsed time, the
 * row count and the error text, so the two entries can be paired in the log.
 */
using System.Data;
using System.Diagnostics;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public class DatabaseCommandLogContext : IDatabaseCommandLogContext
    {
        private static long _sequence;
        /// <summary>
        /// A single stateless instance is shared by every caller while logging is disabled.
        /// </summary>
        private static readonly IDatabaseCommandLogContext NullDatabaseCommandLogContext = new NullDatabaseCommandLogContext();
        private readonly long _index;
        private readonly Stopwatch _stopwatch;

        private int _rowsAffected;
        private Exception _error;

        public static IDatabaseCommandLogContext Create(string commandType, IDbCommand command)
        {
            if (DatabaseCommandLog.LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return NullDatabaseCommandLogContext;
            }

            return new DatabaseCommandLogContext(commandType, command);
        }

        public static IDatabaseCommandLogContext Create(string commandType, string command)
        {
            if (DatabaseCommandLog.LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return NullDatabaseCommandLogContext;
            }

            return new DatabaseCommandLogContext(commandType, command);
        }

        private DatabaseCommandLogContext(string commandType, IDbCommand command)
        {
            // Interlocked gives each context a unique index across threads; both entries of one
            // command carry this index.
            _index = Interlocked.Increment(ref _sequence);
            _stopwatch = Stopwatch.StartNew();

            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                    CommandIndex = _index,
                    CommandType = commandType,
                    Command = command.CommandText,
                    CommandParameters = command.Parameters.Cast<IDbDataParameter>()
                            .Select(d => new DatabaseCommandLogEntryParameter()
                            {
                                    Name = d.ParameterName,
                                    Value = d.Value
                            })
                            .ToArray()
            });
        }

        private DatabaseCommandLogContext(string commandType, string command)
        {
            _index = Interlocked.Increment(ref _sequence);
            _stopwatch = Stopwatch.StartNew();

            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                    CommandIndex = _index,
                    CommandType = commandType,
                    Command = command
            });
        }

        /// <summary>
        /// Each call to Dispose logs another completion entry, so the context is meant to be
        /// disposed exactly once.
        /// </summary>
        public void Dispose()
        {
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                    CommandIndex = _index,
                    Elapsed = _stopwatch.Elapsed,
                    RowsAffected = _rowsAffected,
                    Error = _error == null ? null : _error.ToString()
            });
        }

        public void SetRowsAffected(int rowsAffected)
        {
            // Rows affected defaults to 0, and the last value set wins.
            _rowsAffected = rowsAffected;
        }

        public void SetError(Exception error)
        {
            _error = error;
        }
    }
}
