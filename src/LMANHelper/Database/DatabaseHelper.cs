/*
 * Keeps one static Database in LMAN.db under the application's main path. OpenDatabase must run
 * before InsertToDatabase, which starts an asynchronous insert and logs failures.
 */
using LMANHelper.Parser;
using SQLite;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LMANHelper.Database
{
    public static class DatabaseHelper
    {
        private static Database db { get; set; }
        private static ReaderWriterLockSlim lockit = new ReaderWriterLockSlim();

        public static void OpenDatabase()
        {
            db = new Database(Configurations.AppMainPath + "\\LMAN.db");
        }

        public static void InsertToDatabase(StandartSyslog sys)
        {
            try
            {
                // Insert faults surface later through the continuation; the catch only sees errors
                // thrown while starting the call, such as db still being null.
                db.InsertAsync(sys).ContinueWith(t => Helper.LogIt("Kritik hata : " + t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                Helper.LogIt("Kritik hata : " + e.ToString());
            }

        }
    }


}
