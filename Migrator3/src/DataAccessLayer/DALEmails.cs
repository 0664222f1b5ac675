/*
 * Reads and updates the per-folder migration progress rows in tblEmailRecords. Each row holds the
 * last processed UID, the failed UIDs as comma-separated text, email counts, the transferred size
 * and a Priority used for ordering. Each method opens its own SQLite connection. Most methods log
 * failures through the shared _exceptionBusinessLayer field and return an empty list, null, false
 * or an unset status. GetFailedUid has no catch, so its exceptions reach the caller. The
 * TotalEmails, TransferredEmails and TransferredSize columns are tested for an empty text form
 * before conversion, because a NULL column reads as DBNull, whose ToString is empty.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;

namespace Migrator3.DataAccessLayer
{
    public class DALEmails : DALBase
    {
        /// <summary>
        /// A single logger instance is created with this object and shared by all of its methods.
        /// </summary>
        private readonly ExceptionBusinessLayer _exceptionBusinessLayer = new ExceptionBusinessLayer();

        /// <summary>
        /// Returns every folder record of one mailbox in ascending Priority, which is the order
        /// written by UpdateEmailRecordsPriorities. On an error it returns an empty list, exactly
        /// as it does when there are no rows, so the caller cannot tell the two cases apart.
        /// </summary>
        public List<EmailsRecords> EmailsRecords_List(int mailboxId)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                try
                {
                    string queryString = " Select * From tblEmailRecords where MailboxId = @MailboxId ORDER BY Priority ASC";
                    List<EmailsRecords> emailRecords = new List<EmailsRecords>();

                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@MailboxId", mailboxId);

                        conn.Open();
                        using (cmd)
                        {
                            using (SQLiteDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    EmailsRecords emailRecord = new EmailsRecords();

                                    emailRecord.RecordId = Convert.ToInt32(dr["RecordId"]);
                                    emailRecord.MailboxId = Convert.ToInt32(dr["MailboxId"]);
                                    emailRecord.FolderName = dr["FolderName"].ToString();

                                    // LastEmailUID and TotalFailedEmails are converted without the
                                    // empty check used below. If either column holds NULL,
                                    // Convert.ToInt32 throws, and the whole call falls to the
                                    // catch and returns an empty list.
                                    emailRecord.LastEmailUID = Convert.ToInt32(dr["LastEmailUID"]);
                                    emailRecord.TotalFailedEmails = Convert.ToInt32(dr["TotalFailedEmails"]);
                                    emailRecord.FailedEmailUIDs = dr["FailedEmailUIDs"].ToString();

                                    // A NULL column reads as DBNull, whose ToString gives an empty
                                    // string, so such a row gets 0 here instead of making Convert
                                    // throw.
                                    string totalEmailsString = dr["TotalEmails"].ToString();
                                    if (string.IsNullOrEmpty(totalEmailsString))
                                    {
                                        emailRecord.TotalEmails = 0;
                                    }
                                    else
                                    {
                                        emailRecord.TotalEmails = Convert.ToInt32(dr["TotalEmails"].ToString());
                                    }

                                    string transferredEmailsString = dr["TransferredEmails"].ToString();
                                    if (string.IsNullOrEmpty(transferredEmailsString))
                                    {
                                        emailRecord.TransferredEmails = 0;
                                    }
                                    else
                                    {
                                        emailRecord.TransferredEmails = Convert.ToInt32(dr["TransferredEmails"].ToString());
                                    }

                                    string transferredSizeString = dr["TransferredSize"].ToString();
                                    if (string.IsNullOrEmpty(transferredSizeString))
                                    {
                                        emailRecord.TransferredSize = 0;
                                    }
                                    else
                                    {
                                        // The size is kept to two decimal places, for example a
                                        // stored 12.3456 becomes 12.35.
                                        emailRecord.TransferredSize = Math.Round(Convert.ToDouble(dr["TransferredSize"].ToString()), 2);
                                    }

                                    string ignoreSyncString = dr["IgnoreSync"].ToString();
                                    if (string.IsNullOrEmpty(ignoreSyncString))
                                    {
                                        emailRecord.IgnoreSync = false;
                                    }
                                    else
                                    {
                                        emailRecord.IgnoreSync = Convert.ToBoolean(dr["IgnoreSync"]);
                                    }

                                    emailRecords.Add(emailRecord);
                                }
                                return emailRecords;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        conn.Close();
                    }
                    catch (Exception)
                    {

                    }

                    _exceptionBusinessLayer.AddExceptionLog("DALSystemUser", "SystemUsers_List", "NIL", ex.ToString());
                    List<EmailsRecords> emailRecords = new List<EmailsRecords>();
                    return emailRecords;
                }
            }
        }

        /// <summary>
        /// Reads FailedEmailUIDs and FolderName for one record. folderName is written through ref
        /// only when the row exists; otherwise the caller's value is left as it was. Example:
        /// "12,15,40" gives ["12", "15", "40"]. An empty value or a missing row gives an empty
        /// list. Entries are not trimmed, so "12, 15" yields " 15" with its space. There is no
        /// catch, so a database error reaches the caller.
        /// </summary>
        public List<string> GetFailedUid(int recordId,ref string folderName)
        {
            List<string> failedUids = new List<string>();
            string uids = "";
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT FailedEmailUIDs,FolderName From tblEmailRecords WHERE RecordId = @RecordId", conn);
                cmd.Parameters.AddWithValue("@RecordId", recordId);
                
                conn.Open();
                using (cmd)
                {
                    using (SQLiteDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            uids = dr["FailedEmailUIDs"].ToString();
                            folderName = dr["FolderName"].ToString();
                            // Only the first row is read, which assumes RecordId identifies a
                            // single row.
                            break;
                        }
                        if(uids != "")
                        {
                            failedUids = uids.Split(',').ToList();
                            return failedUids;
                        }
                        else
                        {
                            return failedUids;
                        }
                        
                    }
                    
                }
            }
        }

        /// <summary>
        /// Finds the row for a mailbox and folder name pair and returns the first match, or null
        /// when there is none. Exceptions are logged and also give null.
        /// </summary>
        public EmailsRecords GetRecordByMailboxFolder(int mailboxId, string folderName)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE MailboxId=@MailboxId AND FolderName=@FolderName", conn);
                    cmd.Parameters.AddWithValue("@MailboxId", mailboxId);
                    cmd.Parameters.AddWithValue("@FolderName", folderName);
                    conn.Open();
                    using (cmd)
                    {
                        using (SQLiteDataReader dr = cmd.ExecuteReader())
                        {
                            // The first reader only counts the matches. The second command below,
                            // on the same connection, reads the same rows again to build the
                            // result. When the count is zero, neither return inside runs, and
                            // control falls through to the final null.
                            int count = 0;
                            while (dr.Read())
                            {
                                count = count + 1;
                            }
                            if (count > 0)
                            {
                                using (SQLiteCommand command = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE MailboxId = @MailboxId AND FolderName = @FolderName", conn))
                                {
                                    command.Parameters.AddWithValue("@RecordId", DBNull.Value);
                                    command.Parameters.AddWithValue("@MailboxId", mailboxId);
                                    command.Parameters.AddWithValue("@FolderName", folderName);
                                    
                                    using (SQLiteDataReader rdr = command.ExecuteReader())
                                    {
                                        while (rdr.Read())
                                        {
                                            EmailsRecords emailsRecord = new EmailsRecords()
                                            {
                                                RecordId = Convert.ToInt32(rdr["RecordId"]),
                                                MailboxId = Convert.ToInt32(rdr["MailboxId"]),
                                                FolderName = rdr["FolderName"].ToString(),
                                                LastEmailUID = Convert.ToInt32(rdr["LastEmailUID"]),
                                                FailedEmailUIDs = rdr["FailedEmailUIDs"].ToString()
                                            };

                                            // Unlike EmailsRecords_List, empty columns are simply
                                            // skipped, so the object keeps the EmailsRecords
                                            // default for those properties. TotalFailedEmails and
                                            // IgnoreSync are not read here at all.
                                            if (!string.IsNullOrEmpty(rdr["TotalEmails"].ToString()))
                                            {
                                                emailsRecord.TotalEmails = Convert.ToInt32(rdr["TotalEmails"].ToString());
                                            }
                                            if (!string.IsNullOrEmpty(rdr["TransferredEmails"].ToString()))
                                            {
                                                emailsRecord.TransferredEmails = Convert.ToInt32(rdr["TransferredEmails"].ToString());
                                            }
                                            if (!string.IsNullOrEmpty(rdr["TransferredSize"].ToString()))
                                            {
                                                emailsRecord.TransferredSize = Math.Round(Convert.ToDouble(rdr["TransferredSize"].ToString()), 2);
                                            }

                                            return emailsRecord;
                                        }
                                        // Reached only if the matching rows disappear between the
                                        // counting query and this one.
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("DALEmails", "GetRecordByMailboxFolder", "Mailbox Id = " + mailboxId + ", Folder = " + folderName, ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns the record with this id, or null if it does not exist or any read fails (logged). Unlike
        /// GetRecordByMailboxFolder, it also fills TotalFailedEmails.
        /// </summary>
        public EmailsRecords GetEmailRecord(int recordId)
        {
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblEmailRecords WHERE RecordId=@RecordId", conn);
                    cmd.Parameters.AddWithValue("@RecordId", recordId);
                    conn.Open();
                    using (cmd)
                    {
                        using (SQLiteDataReader dr = cmd.ExecuteReader())
                        {
                            // Returns on the first row. When no row has this RecordId, the loop
                            // ends without returning and execution reaches the null at the end of
                            // the method.
                            while (dr.Read())
                            {
                                EmailsRecords emailsRecord = new EmailsRecords()
                                {
                                    RecordId = Convert.ToInt32(dr["RecordId"]),
                                    MailboxId = Convert.ToInt32(dr["MailboxId"]),
                                    FolderName = dr["FolderName"].ToString(),
                                    LastEmailUID = Convert.ToInt32(dr["LastEmailUID"]),
                                    FailedEmailUIDs = dr["FailedEmailUIDs"].ToString(),
                                    TotalFailedEmails = Convert.ToInt32(dr["TotalFailedEmails"])
                                };

                                if (!string.IsNullOrEmpty(dr["TotalEmails"].ToString()))
                                {
                                    emailsRecord.TotalEmails = Convert.ToInt32(dr["TotalEmails"].ToString());
                                }
                                if (!string.IsNullOrEmpty(dr["TransferredEmails"].ToString()))
                                {
                                    emailsRecord.TransferredEmails = Convert.ToInt32(dr["TransferredEmails"].ToString());
                                }
                                if (!string.IsNullOrEmpty(dr["TransferredSize"].ToString()))
                                {
                                    emailsRecord.TransferredSize = Math.Round(Convert.ToDouble(dr["TransferredSize"].ToString()), 2);
                                }

                                return emailsRecord;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("DALEmails", "GetEmailRecord", "Record Id = " + recordId, ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Overwrites the progress totals of one record with the values passed in; they are not
        /// added to the stored values. The method returns true once ExecuteNonQuery completes
        /// without an exception. That includes the case where no row has this RecordId and nothing
        /// is changed. Any exception is logged and gives false.
        /// </summary>
        public bool UpdateEmailRecordStatsEWS(int recordId, int totalFailedEmails, int totalTransferredEmails, double transferredSize)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            bool isUpdated = false;
            try
            {
                using (conn)
                {
                    string queryUpdate = "UPDATE tblEmailRecords SET TransferredEmails = @transferredEmails, TransferredSize = @transferredSize, TotalFailedEmails = @failedEmails WHERE RecordId = @recordId";
                    SQLiteCommand command = new SQLiteCommand(queryUpdate, conn);
                    command.Parameters.AddWithValue("@recordId", recordId);
                    command.Parameters.AddWithValue("@transferredEmails", totalTransferredEmails);
                    command.Parameters.AddWithValue("@transferredSize", transferredSize);
                    command.Parameters.AddWithValue("@failedEmails", totalFailedEmails);

                    conn.Open();
                    using (command)
                    {
                        command.ExecuteNonQuery();
                    }
                    isUpdated = true;
                }
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("DALEmails", "UpdateMovedEmailRecord", "Record Id = " + recordId.ToString(), ex.ToString());
            }
            return isUpdated;
        }

        /// <summary>
        /// PriorityString holds comma-separated record ids in the wanted order, and Priority is
        /// written as 1, 2, 3 and so on along that list. Example: "8,3,5" gives record 8 priority
        /// 1, record 3 priority 2 and record 5 priority 3. Each update runs separately with no
        /// transaction, so a failure partway leaves the earlier rows already changed. A null
        /// PriorityString throws, and that exception is logged.
        /// </summary>
        public StatusModel UpdateEmailRecordsPriorities(EmailsRecords records)
        {
            var status = new StatusModel();
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                {
                    List<string> list = records.PriorityString.Split(',').ToList();
                    conn.Open();
                    var counter = 1;
                    foreach (var recordId in list)
                    {
                        string queryUpdate = "UPDATE tblEmailRecords SET Priority = @priority WHERE RecordId = @recordId";
                        SQLiteCommand command = new SQLiteCommand(queryUpdate, conn);
                        command.Parameters.AddWithValue("@priority", counter);
                        command.Parameters.AddWithValue("@recordId", recordId);
                        using (command)
                        {
                            command.ExecuteNonQuery();
                        }
                        counter++;
                    }
                }
                // IsSuccess is set only after every update in the list has run, so it is never set
                // when the catch is reached.
                status.IsSuccess = true;
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("DALEmails", "UpdateEmailRecordsPriorities", "Record Ids = " + records.PriorityString, ex.ToString());
            }
            return status;
        }
    }
}
