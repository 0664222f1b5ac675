/*
 * Inserts one audit row into the SQLite table tblAuditLogs and reports success as a bool. Each
 * call opens its own connection with the string read from Web.config through GetConnection, and
 * binds the model's fields as parameters.
 */
using System;
using System.Data.SQLite;
using Migrator_Scheduler.Models;


namespace Migrator_Scheduler.DataAccessLayer
{
    public class DALAuditLogs
    {
        private static readonly Migrator_Scheduler.Helper.GetConnection NewConnection = new Migrator_Scheduler.Helper.GetConnection();
        /// <summary>
        /// This is read when each DALAuditLogs is constructed, outside AddAuditlogs' try block, so
        /// a config failure surfaces at construction.
        /// </summary>
        private readonly string _connectionString = NewConnection.GetConnectionString();


        public bool AddAuditlogs(AuditLogs anAuditLogs)
        {
           
                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        // The @Action parameter fills the ActionName column, and IsDeleted is
                        // always written as the text 'False'.
                        var command = new SQLiteCommand("INSERT INTO tblAuditLogs (ActionBy, ActionName, ActionType, ActionOn, ActionDescription, ActionDate , ActionTime,IsDeleted) values(@ActionBy, @Action, @ActionType, @ActionOn, @ActionDescription, @ActionDate, @ActionTime, 'False')", connection);
                        command.Parameters.AddWithValue("@ActionBy", anAuditLogs.ActionBy);
                        command.Parameters.AddWithValue("@Action", anAuditLogs.Action);
                        command.Parameters.AddWithValue("@ActionType", anAuditLogs.ActionType);
                        command.Parameters.AddWithValue("@ActionOn", anAuditLogs.ActionOn);
                        command.Parameters.AddWithValue("@ActionDescription", anAuditLogs.ActionDescription);
                        // The timestamp is split over two columns: for 14:30:05 on some day,
                        // ActionDate gets that day at midnight and ActionTime gets 14:30:05.
                        command.Parameters.AddWithValue("@ActionDate", anAuditLogs.ActionDateTime.Date);
                        command.Parameters.AddWithValue("@ActionTime", anAuditLogs.ActionDateTime.TimeOfDay);
                        connection.Open();
                        using (command)
                        {
                            if (command.ExecuteNonQuery() > 0)
                            {
                                return true;
                            }
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure while opening or inserting yields false instead of propagating.
                    return false;
                }
            
        }

    }
    
}
