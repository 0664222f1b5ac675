/*
 * Stores per-mailbox, per-folder migration progress in a SQLite database. The tblEmailRecords row
 * for a mailbox and folder holds the last migrated UID, a comma-joined list of failed UIDs, email
 * counts, transferred size and a priority. Each method opens its own connection from the
 * connection string read once per instance, runs parameterized commands and disposes the
 * connection, so no connection is shared between calls. AddFailedUid and UpdateEmailsStats only
 * change a row that already exists, so GetRecordByMailboxFolder or AddUpdateRecord must have
 * created it first. GetFailedUid reads back the list that AddFailedUid writes, and config
 * name/value pairs come from tblConfig.
 */
using Migrator_Scheduler.Helper;
using Migrator_Scheduler.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Text;

namespace Migrator_Scheduler.DataAccessLayer
{
    class DALRecord
    {
        /// <summary>
        /// Static fields are initialized before any instance exists, so this initializer can use
        /// NewConnection even though that field is declared below it.
        /// </summary>
        private readonly string _connectionString = NewConnection.GetConnectionString();
        public DALRecord()
        {

        }
        /// <summary>
        /// One GetConnection shared by all instances; it is only used to obtain the connection
        /// string for each new DALRecord.
        /// </summary>
        private static readonly GetConnection NewConnection = new GetConnection();
        /// <summary>
        /// Upserts the row for this mailbox and folder. An existing row gets LastEmailUID
        /// overwritten; a missing row is inserted with the LastEmailUID passed in.
        /// </summary>
        public void AddUpdateRecord(Record record)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE MailboxId = @MailboxId AND FolderName=@FolderName", conn);
                //chk if record exists to update.
                cmd.Parameters.AddWithValue("@MailboxId", record.MailboxId);
                cmd.Parameters.AddWithValue("@FolderName", record.FolderName);
                cmd.Parameters.AddWithValue("@LastEmailUid", record.LastEmailUID);
                conn.Open();
                int count = 0;
                // The rows are only counted; any count above zero selects the UPDATE branch, and
                // zero selects the INSERT.
                using (cmd)
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        { count++; }
                    }
                }
                //Record found - update last UID
                if (count > 0)
                {   
                    // The using block above disposed the SELECT command, so a fresh command with
                    // its own parameters is built on the still-open connection.
                    cmd = new SQLiteCommand("UPDATE tblEmailRecords SET LastEmailUID = @LastEmailUid WHERE MailboxId = @MailboxId AND FolderName = @FolderName", conn);
                    cmd.Parameters.AddWithValue("@MailboxId", record.MailboxId);
                    cmd.Parameters.AddWithValue("@FolderName", record.FolderName);
                    cmd.Parameters.AddWithValue("@LastEmailUid", record.LastEmailUID);
                }
                //insert new record
                else
                { 
                    cmd = new SQLiteCommand("INSERT INTO tblEmailRecords (MailboxId,FolderName,LastEmailUID) VALUES(@MailboxId, @FolderName, @LastEmailUid)", conn);
                    cmd.Parameters.AddWithValue("@MailboxId", record.MailboxId);
                    cmd.Parameters.AddWithValue("@FolderName", record.FolderName);
                    cmd.Parameters.AddWithValue("@LastEmailUid", record.LastEmailUID);
                }
                using (cmd)
                {
                    // When several rows share this mailbox and folder, the UPDATE sets
                    // LastEmailUID on all of them.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the stored failed UIDs for the mailbox and folder as separate strings, or an
        /// empty list when no row exists or the column is NULL or empty.
        /// </summary>
        public List<string> GetFailedUid(int mailboxid, string FolderName)
        {
            List<string> FailedUidList = new List<string>();
            string failedUidText = "";
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT FailedEmailUIDs From tblEmailRecords WHERE MailboxId = @MailboxId AND FolderName=@FolderName", conn);
                cmd.Parameters.AddWithValue("@MailboxId", mailboxid);
                cmd.Parameters.AddWithValue("@FolderName", FolderName);
                conn.Open();

                using (cmd)
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read; the break leaves any further rows
                        // unread.
                        while (reader.Read())
                        {
                            failedUidText = reader["FailedEmailUIDs"].ToString();
                            break;
                        }
                        // A NULL column reads as an empty string through ToString, so a missing
                        // value and an empty value both lead to the empty list.
                        if (failedUidText != "")
                        {
                            // AddFailedUid writes a trailing comma, so stored text "12,15," splits
                            // into "12", "15" and a final empty entry.
                            string[] FailedUids = failedUidText.Split(',');
                            FailedUidList = FailedUids.ToList();
                            return FailedUidList;
                        }
                        else
                        {
                            return FailedUidList;
                        }
                    }
                }

            }

        }
        /// <summary>
        /// Overwrites the failed-UID text of an existing row; errors are not thrown to the caller
        /// but written to a file.
        /// </summary>
        public void AddFailedUid(int mailboxid, string foldername, List<string> failedUids)
        {
            try
            {
                string failedUidText = "";
                // Joins the UIDs with a comma after each one, for example ["12","15"] gives
                // "12,15,". An empty list leaves the text empty, which clears the column.
                if (failedUids.Count != 0)
                { 
                    foreach (string failedUid in failedUids)
                    {
                        failedUidText = failedUidText + failedUid + ",";
                    }
                }
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    // This UPDATE never inserts, so when no row matches the mailbox and folder the
                    // list is silently not stored.
                    SQLiteCommand cmd = new SQLiteCommand("UPDATE tblEmailRecords SET FailedEmailUIDs = @FailedEmailUIDs WHERE MailboxId = @MailboxId AND FolderName=@FolderName", conn);
                    cmd.Parameters.AddWithValue("@MailboxId", mailboxid);
                    cmd.Parameters.AddWithValue("@FolderName", foldername);
                    if (failedUidText != null)
                        cmd.Parameters.AddWithValue("@FailedEmailUIDs", failedUidText);
                    else
                        cmd.Parameters.AddWithValue("@FailedEmailUIDs", failedUidText);
                    conn.Open();
                    using (cmd)
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                {
                    // File.Create replaces any earlier file, so failedex.txt under the install
                    // folder holds only the latest exception message. A null list also ends here,
                    // because Count throws inside the try.
                    string filePath = new GetConnection().GetInstalfolderpath() + "failedex.txt";
                    using (FileStream fs = File.Create(filePath))
                    {
                        Byte[] messageBytes = new UTF8Encoding(true).GetBytes(ex.Message);
                        fs.Write(messageBytes, 0, messageBytes.Length);
                        
                    }
                }
            }
        }



        /// <summary>
        /// Returns the fully mapped row for the mailbox and folder. When none exists, it inserts a
        /// new row with zero counters and the next priority, then reads that row back. Returns null
        /// if the read-back finds nothing or on any exception.
        /// </summary>
        public Record GetRecordByMailboxFolder(Record r)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE MailboxId=@MailboxId AND FolderName=@FolderName", conn);
                    cmd.Parameters.AddWithValue("@RecordId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@MailboxId", r.MailboxId);
                    cmd.Parameters.AddWithValue("@FolderName", r.FolderName);
                    conn.Open();
                    int count = 0;
                    using (cmd)
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            { count++; }
                        }
                    }
                    // The first query only counted rows, so an identical query is run again to map
                    // the first match into a Record.
                    if (count > 0)
                    {
                        cmd = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE MailboxId = @MailboxId AND FolderName = @FolderName", conn);
                        cmd.Parameters.AddWithValue("@RecordId", DBNull.Value);
                        cmd.Parameters.AddWithValue("@MailboxId", r.MailboxId);
                        cmd.Parameters.AddWithValue("@FolderName", r.FolderName);
                        using (cmd)
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    Record record = new Record();
                                    record.RecordId = Convert.ToInt32(reader["RecordId"]);
                                    record.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                                    record.FolderName = reader["FolderName"].ToString();
                                    record.LastEmailUID = Convert.ToInt32(reader["LastEmailUID"]);
                                    record.FailedEmailUIDs = reader["FailedEmailUIDs"].ToString();
                                    // The column's default 0 keeps it from being NULL here.
                                    record.TotalFailedEmails = Convert.ToInt32(reader["TotalFailedEmails"]);
                                    record.Priority = Convert.ToInt32(reader["Priority"]);
                                    record.IgnoreSync = Convert.ToBoolean(reader["IgnoreSync"]);
                                    // TotalEmails, TransferredEmails and TransferredSize are only
                                    // converted when non-empty; otherwise the Record keeps its own
                                    // default for these properties.
                                    if (!string.IsNullOrEmpty(reader["TotalEmails"].ToString()))
                                    {
                                        record.TotalEmails = Convert.ToInt32(reader["TotalEmails"].ToString());
                                    }

                                    if (!string.IsNullOrEmpty(reader["TransferredEmails"].ToString()))
                                    {
                                        record.TransferredEmails = Convert.ToInt32(reader["TransferredEmails"].ToString());
                                    }

                                    if (!string.IsNullOrEmpty(reader["TransferredSize"].ToString()))
                                    {
                                        record.TransferredSize = Convert.ToDouble(reader["TransferredSize"].ToString());
                                    }
                                    return record;
                                }
                                return null;
                            }
                        }
                    }
                    // Starting at 0 gives a mailbox's first folder priority 1. With existing
                    // priorities 1, 2 and 3, the highest is 3 and the new row gets 4.
                    var highPriority = 0;
                    SQLiteCommand cmdPriority = new SQLiteCommand("SELECT Priority FROM tblEmailRecords WHERE MailboxId = @mailboxId ORDER BY Priority DESC LIMIT 1", conn);
                    cmdPriority.Parameters.AddWithValue("@mailboxId", r.MailboxId);
                    using (cmdPriority)
                    {
                        using (SQLiteDataReader reader = cmdPriority.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                reader.Read();
                                highPriority = (Convert.ToInt32(reader["Priority"]));
                            }
                        }
                    }
                    // LastEmailUID, TotalEmails and TransferredEmails start at 0; the other
                    // columns get their table defaults.
                    cmd = new SQLiteCommand("INSERT INTO tblEmailRecords (MailboxId,FolderName,LastEmailUID,TotalEmails,TransferredEmails, Priority) VALUES(@MailboxId,@FolderName,0,0,0, @priority)", conn);
                    cmd.Parameters.AddWithValue("@RecordId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@MailboxId", r.MailboxId);
                    cmd.Parameters.AddWithValue("@FolderName", r.FolderName);
                    cmd.Parameters.AddWithValue("@priority", (highPriority + 1));
                    using (cmd)
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // The read-back also filters on LastEmailUID = 0, which the row just inserted
                    // satisfies.
                    cmd = new SQLiteCommand("Select * from tblEmailRecords Where MailboxId= @MailboxId AND FolderName= @FolderName AND LastEmailUID= @LastEmailUID", conn);
                    cmd.Parameters.AddWithValue("@RecordId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@MailboxId", r.MailboxId);
                    cmd.Parameters.AddWithValue("@FolderName", r.FolderName);
                    cmd.Parameters.AddWithValue("@LastEmailUID", "0");
                    using (cmd)
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Only these six columns are mapped for a new row; the count and
                                // size properties are left as the Record defaults.
                                Record record = new Record();
                                record.RecordId = Convert.ToInt32(reader["RecordId"]);
                                record.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                                record.FolderName = reader["FolderName"].ToString();
                                record.LastEmailUID = Convert.ToInt32(reader["LastEmailUID"]);
                                record.FailedEmailUIDs = reader["FailedEmailUIDs"].ToString();
                                record.Priority = Convert.ToInt32(reader["Priority"]);
                                return record;
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // Every exception is swallowed, so callers see null both for a database error and
                // for a row that could not be read back.
                return null;
            }
        }

        /// <summary>
        /// Lists rows from tblRecord, optionally filtered by mailbox and folder, mapping only the
        /// id, mailbox, folder and last UID.
        /// </summary>
        public IEnumerable<Record> ListRecord(Record r)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                // "(1=1)" is always true, so each optional filter can be appended with a leading "
                // And" whether or not another filter came first.
                string querystring = @"Select * From tblRecord where (1=1)";
                // MailboxId 0 means the mailbox filter is skipped and rows from all mailboxes are
                // returned.
                if (r.MailboxId != 0)
                {
                    if (r.MailboxId.ToString() != null)
                    {
                        querystring += @" And (MailboxId = @MailboxId)";
                    }

                }

                // A null FolderName skips the folder filter; an empty string still filters on an
                // empty folder name.
                if (r.FolderName != null)
                {
                    querystring += @" And (FolderName = @FolderName)";
                }
                SQLiteCommand cmd = new SQLiteCommand(querystring, conn);
                cmd.Parameters.AddWithValue("@MailboxId", r.MailboxId.ToString() == null || r.MailboxId == 0 ? DBNull.Value : (object)r.MailboxId);
                cmd.Parameters.AddWithValue("@FolderName", r.FolderName != null ? (object)r.FolderName : DBNull.Value);
                cmd.Parameters.AddWithValue("@LastEmailUid", DBNull.Value);
                conn.Open();
                using (cmd)
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        List<Record> RecordList = new List<Record>();
                        while (reader.Read())
                        {
                            Record record = new Record();
                            record.RecordId = Convert.ToInt32(reader["RecordId"]);
                            record.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                            record.FolderName = reader["FolderName"].ToString();
                            record.LastEmailUID = Convert.ToInt32(reader["LastEmailUID"]);
                            RecordList.Add(record);

                        }
                        return RecordList;
                    }

                }
            }
        }
        /// <summary>
        /// With updateTotal true it sets only TotalEmails; otherwise it sets TransferredEmails,
        /// TransferredSize and TotalFailedEmails. Unlike AddUpdateRecord, it does nothing when no
        /// row exists.
        /// </summary>
        public void UpdateEmailsStats(Record record, bool updateTotal = true)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE MailboxId = @MailboxId AND FolderName=@FolderName", conn);
                //chk if record exists to update.
                cmd.Parameters.AddWithValue("@MailboxId", record.MailboxId);
                cmd.Parameters.AddWithValue("@FolderName", record.FolderName);
                conn.Open();
                int count = 0;
                using (cmd)
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        { count++; }
                    }
                }
                //Record found - update stats
                if (count > 0)
                {
                    // The two branches write disjoint columns, so the total and the transfer
                    // progress can be updated independently of each other.
                    if (updateTotal == true)
                    {
                        cmd = new SQLiteCommand("UPDATE tblEmailRecords SET TotalEmails = @TotalEmails WHERE MailboxId = @MailboxId AND FolderName = @FolderName", conn);
                        cmd.Parameters.AddWithValue("@MailboxId", record.MailboxId);
                        cmd.Parameters.AddWithValue("@FolderName", record.FolderName);
                        cmd.Parameters.AddWithValue("@TotalEmails", record.TotalEmails);
                    }
                    else
                    {
                        cmd = new SQLiteCommand("UPDATE tblEmailRecords SET TransferredEmails = @TransferredEmails, TransferredSize = @TransferredSize, TotalFailedEmails = @FailedEmailCount WHERE MailboxId = @MailboxId AND FolderName = @FolderName", conn);
                        cmd.Parameters.AddWithValue("@MailboxId", record.MailboxId);
                        cmd.Parameters.AddWithValue("@FolderName", record.FolderName);
                        cmd.Parameters.AddWithValue("@TransferredEmails", record.TransferredEmails);
                        cmd.Parameters.AddWithValue("@TransferredSize", record.TransferredSize);
                        cmd.Parameters.AddWithValue("@FailedEmailCount", record.TotalFailedEmails);
                    }

                    using (cmd)
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }




        /// <summary>
        /// Returns the Name/Value pairs of tblConfig for one config section, ordered by the OrderBy
        /// column, or an empty list when the section has no rows.
        /// </summary>
        public List<Migrator3.Models.Config> GoogleCredentials(int ConfigSectionId)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {

                var cmd = new SQLiteCommand("SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId Order By OrderBy ASC", conn);
                cmd.Parameters.AddWithValue("@ConfigSectionId", ConfigSectionId);
                conn.Open();
                using (cmd)
                {
                    using (var reader = cmd.ExecuteReader())
                    {

                        List<Migrator3.Models.Config> configs = new List<Migrator3.Models.Config>();
                        while (reader.Read())
                        {
                            var config = new Migrator3.Models.Config();

                            config.Name = Convert.ToString(reader["Name"]);
                            config.Value = Convert.ToString(reader["Value"]);
                            configs.Add(config);

                        }
                        return configs;
                    }

                }
            }
        }

        /// <summary>
        /// Builds and disposes a connection without opening it or running any command.
        /// </summary>
        public void AddEmailRecords()
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                }
            }
            catch(Exception ex)
            {
                // The exception is written to the console and then rethrown with its original
                // stack trace.
                Console.WriteLine(ex);
                throw;
            }
        }
    }
}
