/*
 * One JSON log record. Start records carry the command text and parameters, and completion records
 * carry elapsed time, rows affected and error, matched by CommandIndex.
 */
namespace Oblatix.ManicTime.Server.Database.Logging
{
    public class DatabaseCommandLogEntry
    {
        public DateTimeOffset Time { get; set; }
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public long CommandIndex { get; set; }
        public string CommandType { get; set; }
        public string Command { get; set; }
        public DatabaseCommandLogEntryParameter[] CommandParameters { get; set; }
        /// <summary>
        /// Null on start records; it is set only on completion records.
        /// </summary>
        public TimeSpan? Elapsed { get; set; }
        public int? RowsAffected { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Filled in only at the CommandsAndStackTraces level.
        /// </summary>
        public string StackTrace { get; set; }
    }

    public class DatabaseCommandLogEntryParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
