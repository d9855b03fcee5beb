/*
 * Provides a SQLite connection that callers can lock to serialize work across threads, plus a
 * holder for per-type table creation counts. Lock returns a disposable token that holds the
 * connection's private monitor until it is disposed, so wrapping work in a using block keeps other
 * threads off the same connection.
 */
namespace SQLite
{
    public class CreateTablesResult
    {
        public System.Collections.Generic.Dictionary<System.Type, int> Results { get; private set; }

        internal CreateTablesResult()
        {
            Results = new System.Collections.Generic.Dictionary<System.Type, int>();
        }
    }

    internal class SQLiteConnectionWithLock : SQLiteConnection
    {
        private readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(
            SQLiteConnectionString connectionString,
            SQLiteOpenFlags openFlags)
            : base(connectionString.DatabasePath, openFlags, connectionString.StoreDateTimeAsTicks)
        {
        }

        /// <summary>
        /// Blocks until the monitor is free. The result must be disposed on the same thread that
        /// called Lock, because Monitor.Exit requires the owning thread.
        /// </summary>
        public System.IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        private class LockWrapper : System.IDisposable
        {
            private object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                System.Threading.Monitor.Enter(_lockPoint);
            }

            public void Dispose()
            {
                System.Threading.Monitor.Exit(_lockPoint);
            }
        }
    }
}
