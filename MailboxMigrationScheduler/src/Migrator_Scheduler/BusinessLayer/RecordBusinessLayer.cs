/*
 * Reads a folder's migration progress straight from tblEmailRecords with a parameterized query
 * keyed on MailboxId and FolderName. Only RecordId and LastEmailUID are copied into the returned
 * Record.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Migrator_Scheduler.DataAccessLayer;
using Migrator_Scheduler.Helper;
using Migrator_Scheduler.Models;

namespace Migrator_Scheduler.BusinessLayer
{
    internal class RecordBusinessLayer
    {
        private readonly DALRecord _dal;

        public RecordBusinessLayer()
        {
            _dal = new DALRecord();
        }

        public Record GetRecord(int mailboxid, string foldername)
        {
            var conn = new GetConnection();
            var connectionstring = conn.GetConnectionString();
            var query = "select * from [tblEmailRecords] where MailboxId = @MailboxId and FolderName = @FolderName";
            using (SqlConnection sc = new SqlConnection(connectionstring))
            {
                SqlCommand cmd = new SqlCommand(query, sc);
                cmd.Parameters.AddWithValue("@MailboxId", mailboxid);
                // A null folder name is sent as an empty string, so it matches rows stored with an
                // empty name.
                cmd.Parameters.AddWithValue("@FolderName", foldername ?? string.Empty);
                sc.Open();
                SqlDataReader reader = cmd.ExecuteReader();
                // A folder with no row yet gives an empty record (RecordId and LastEmailUID 0).
                if (!reader.Read())
                    return new Record();
                var returnrecord = new Record();
                returnrecord.RecordId = Convert.ToInt32(reader["RecordId"]);
                returnrecord.LastEmailUID = Convert.ToInt32(reader["LastEmailUID"]);
                return returnrecord;
            }
        }
    }
}
