namespace Oblatix.ManicTime.Server.Database.Logging
{
    public interface IDatabaseCommandLogContext : IDisposable
    {
        void SetRowsAffected(int rowsAffected);

        void SetError(Exception error);
    }

    public enum DatabaseCommandLoggingLevel
    {
        /// <summary>
        /// None leaves command logging off; any other level enables the log at startup.
        /// </summary>
        None,
        Commands,
        CommandsAndStackTraces,
    }
}
