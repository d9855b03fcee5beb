/*
 * Holds a shared sqlite-net async connection for table classes: Base stores the connection given
 * to its protected constructor, and SysLogTable only passes its own connection up.
 */
using System;
using Newtonsoft.Json;


namespace LMANHelper.Parser
{
    public class Base
    {
        protected SQLite.SQLiteAsyncConnection _connection { get; set; }

        protected Base(SQLite.SQLiteAsyncConnection connection)
        {
            try
            {
                _connection = connection;

            }
            catch (Exception ex)
            {
                Helper.LogIt("Base Connection " + ex.ToString());
            }

        }

    }



    public class SysLogTable : Base
    {
        public SysLogTable(SQLite.SQLiteAsyncConnection connection) : base(connection)
        {

        }
    }


}
