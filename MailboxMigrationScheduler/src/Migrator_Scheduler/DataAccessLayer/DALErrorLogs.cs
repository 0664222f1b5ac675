/*
 * Records one error row in tblErrorLogs and returns nothing to the caller. Each call opens a fresh
 * SQLite connection using the Web.config connection string. It stamps the row with the local time,
 * tags it with the type Migrator and marks it not deleted.
 */
using System;
using System.Data.SQLite;

namespace Migrator_Scheduler.DataAccessLayer
{
    class DALErrorLogs
    {
        private static readonly Migrator_Scheduler.Helper.GetConnection NewConnection = new Migrator_Scheduler.Helper.GetConnection();
        /// <summary>
        /// This is read when the object is constructed, outside AddErrorLogs' try block, so a
        /// config read failure surfaces there.
        /// </summary>
        private readonly string _connectionString = NewConnection.GetConnectionString();

        public void AddErrorLogs(Migrator_Scheduler.Models.ErrorLogs errorLog)
        {
            try
            {
                string insertSql = "Insert INTO tblErrorLogs (ErrorName,MailboxAddress,DomainName,ErrorDescription,IsDeleted,DateTime1,ErrorType) VALUES(@ErrorName, @MailboxAddress, @DomainName, @ErrorDescription, @IsDeleted , @DateTime, @ErrorType)";

                using (var connection = new SQLiteConnection(_connectionString))
                {
                    var command = new SQLiteCommand(insertSql, connection);
                    command.Parameters.AddWithValue("@ErrorName", errorLog.ErrorName);
                    command.Parameters.AddWithValue("@MailboxAddress", errorLog.MailboxAddress);
                    command.Parameters.AddWithValue("@DomainName", errorLog.DomainName);
                    command.Parameters.AddWithValue("@ErrorDescription", errorLog.ErrorDescription);
                    // ErrorType, the timestamp and IsDeleted are fixed here and not taken from
                    // errorLog; DateTime.Now gives local time.
                    command.Parameters.AddWithValue("@ErrorType", "Migrator");
                    command.Parameters.AddWithValue("@DateTime", DateTime.Now);
                    command.Parameters.AddWithValue("@IsDeleted", "False");
                    connection.Open();
                    using (command)
                    {
                        // Any exception from opening or inserting is discarded by the empty catch,
                        // so a failed write goes unnoticed.
                        command.ExecuteNonQuery();

                    }
                }
            }
            catch (Exception)
            {

            }
        }

    }
}
