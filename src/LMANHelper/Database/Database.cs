/*
 * Opens an SQLite connection at the given path, creates the StandartSyslog table by waiting on the
 * async call, then wraps the connection in a SysLogTable; any failure is only logged.
 */
using LMANHelper.Parser;
using SQLite;
using System;

namespace LMANHelper.Database
{
    public class Database : SQLiteAsyncConnection
    {

        public SysLogTable SysLogTable { get; set; }


        public Database(string path = "LMAN.db") : base(path, false)
        {
            try
            {
                this.CreateTableAsync<StandartSyslog>().Wait();
                SysLogTable = new SysLogTable(this);
            }
            catch (Exception e)
            {
                Helper.LogIt("Database class error " + e.ToString());
            }
        }

    }
}
