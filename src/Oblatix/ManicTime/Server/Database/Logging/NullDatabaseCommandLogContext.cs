/*
 * A no-op log context handed out while command logging is disabled, so callers can use it without
 * null checks.
 */
using System;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public class NullDatabaseCommandLogContext : IDatabaseCommandLogContext
    {
        public void Dispose()
        {
        }

        public void SetRowsAffected(int rowsAffected)
        {
        }

        public void SetError(Exception error)
        {
        }
    }
}
