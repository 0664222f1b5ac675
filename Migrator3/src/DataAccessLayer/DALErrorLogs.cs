/*
 * Writes and pages through tblErrorLogs entries whose ErrorType is "Migrator". AddErrorLogs
 * inserts one row stamped with the local time. ListErrorLogs and CountErrorLogs build the same
 * filtered query, number the rows newest first with ROW_NUMBER, and keep only the rows of the
 * requested page. The filter always requires IsDeleted "False". It adds an ErrorName match when
 * errorType is not null, and a DomainName match unless the name is blank, "undefined" or "All
 * Projects", compared case-insensitively. The two query-building methods must stay identical for
 * their results to agree.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Migrator3.DataAccessLayer
{
    public class DALErrorLogs : DALBase
    {
        /// <summary>
        /// Returns true when the insert affects at least one row. Any exception is swallowed
        /// without logging and gives false. ErrorType is always stored as "Migrator" whatever the
        /// errorLog holds, which is the value the listing methods filter on. The timestamp comes
        /// from DateTime.Now, which is local time.
        /// </summary>
        public bool AddErrorLogs(ErrorLogs errorLog)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                string queryString;
                queryString = @"Insert INTO tblErrorLogs (ErrorName,MailboxAddress,DomainName,ErrorDescription,IsDeleted,DateTime1,ErrorType) VALUES(@ErrorName, @MailboxAddress, @DomainName, @ErrorDescription, @IsDeleted , @DateTime, @ErrorType)";

                using (conn)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@ErrorName", errorLog.ErrorName);
                        cmd.Parameters.AddWithValue("@MailboxAddress", errorLog.MailboxAddress);
                        cmd.Parameters.AddWithValue("@DomainName", errorLog.DomainName);
                        cmd.Parameters.AddWithValue("@ErrorDescription", errorLog.ErrorDescription);
                        cmd.Parameters.AddWithValue("@ErrorType", "Migrator");
                        cmd.Parameters.AddWithValue("@DateTime", DateTime.Now);
                        cmd.Parameters.AddWithValue("@IsDeleted", "False");

                        conn.Open();
                        using (cmd)
                        {
                            int rowsAffted = cmd.ExecuteNonQuery();
                            if (rowsAffted > 0)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failure while closing is ignored so that the method still returns false
                // instead of throwing.
                try
                {
                    conn.Close();
                }
                catch (Exception)
                {

                }

                return false;
            }
        }

        public List<ErrorLogs> ListErrorLogs(string errorType, int pageSize, int currentPage, string domainName)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                // Rows are kept when startRow < rowNum < endRow, both bounds exclusive. With
                // pageSize 20 and currentPage 3, that is 40 < rowNum < 61, which gives rows 41
                // through 60.
                int startRow = (currentPage - 1) * pageSize;
                int endRow = currentPage * pageSize + 1;

                string queryString = " Select tblErrorLogs.*   ";
                string tableSelectFrom = " From tblErrorLogs ";
                // Rows are numbered over the filtered set, newest DateTime1 first, so page 1 holds
                // the latest errors.
                string rowNumber = " ROW_NUMBER() OVER (ORDER BY tblErrorLogs.DateTime1 DESC ) AS rowNum ";

                queryString = queryString + " , " + rowNumber;
                queryString += tableSelectFrom;
                string filter = " where (1=1) And (IsDeleted = @IsDeleted) And (ErrorType = @Error) ";

                // A null errorType means every error name is included. An empty string is not
                // null, so it adds the clause and matches only rows whose ErrorName is empty.
                if (errorType != null)
                {
                    filter += " And (ErrorName = @ErrorType) ";
                }
                // Blank, "undefined" and "All Projects" all mean "no domain filter", so every
                // domain is included in those cases.
                if (!string.IsNullOrWhiteSpace(domainName) && !domainName.Equals("undefined", StringComparison.InvariantCultureIgnoreCase) && !domainName.Equals("All Projects", StringComparison.InvariantCultureIgnoreCase))
                    filter += " And (DomainName =  @DomainName) ";

                queryString += filter;

                // The page bounds are inserted into the SQL text as integers computed above.
                // Example: currentPage 1 with pageSize 20 gives 0 < rowNum < 21, which is rows 1
                // to 20. A currentPage of 0 gives -20 < rowNum < 1, which matches nothing.
                queryString = " SELECT * FROM  ( " + queryString + " ) as q WHERE q.rowNum > " + startRow.ToString() + " AND q.rowNum < " + endRow.ToString();
                List<ErrorLogs> errorLogList = new List<ErrorLogs>();
                using (conn)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@PageSize", pageSize);
                        cmd.Parameters.AddWithValue("@CurrentPage", currentPage);
                        cmd.Parameters.AddWithValue("@ErrorType", (errorType != null ? errorType : (object)DBNull.Value));
                        cmd.Parameters.AddWithValue("@IsDeleted", "False");
                        cmd.Parameters.AddWithValue("@Error", "Migrator");
                        cmd.Parameters.AddWithValue("@Error", "Migrator");
                        // This condition must match the one that added the DomainName clause.
                        // Otherwise the SQL names @DomainName without a bound value, or binds a
                        // value the SQL never uses.
                        if (!string.IsNullOrWhiteSpace(domainName) && !domainName.Equals("undefined", StringComparison.InvariantCultureIgnoreCase) && !domainName.Equals("All Projects", StringComparison.InvariantCultureIgnoreCase))
                            cmd.Parameters.AddWithValue("@DomainName", domainName);

                        conn.Open();
                        using (cmd)
                        {
                            using (SQLiteDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    ErrorLogs errorLogs = new ErrorLogs();

                                    errorLogs.id = Convert.ToInt32(dr["Id"]);
                                    errorLogs.ErrorName = dr["ErrorName"].ToString();
                                    // A blank domain or mailbox address is returned as the text
                                    // "Empty" rather than as an empty string.
                                    errorLogs.DomainName = (string.IsNullOrWhiteSpace(dr["DomainName"].ToString()) ? "Empty" : dr["DomainName"].ToString());
                                    errorLogs.MailboxAddress = (string.IsNullOrWhiteSpace(dr["MailboxAddress"].ToString()) ? "Empty" : dr["MailboxAddress"].ToString());
                                    errorLogs.ErrorDescription = dr["ErrorDescription"].ToString();
                                    // The stored value is parsed from its text form using the
                                    // current culture. A value that does not parse throws, and the
                                    // whole call then returns an empty list after logging.
                                    DateTime dt = DateTime.Parse(dr["DateTime1"].ToString());
                                    errorLogs.DateTime = dt;
                                    errorLogList.Add(errorLogs);
                                }
                                return errorLogList;
                            }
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
                ExceptionBusinessLayer exceptionBusinessLayer = new ExceptionBusinessLayer();
                exceptionBusinessLayer.AddExceptionLog("DALErrorLogs", "ListErrorLogs", "NIL", ex.ToString());
                List<ErrorLogs> errorLogList = new List<ErrorLogs>();
                return errorLogList;
            }
        }

        /// <summary>
        /// Applies the same filter and page window as ListErrorLogs, so the result is the number of
        /// rows on the requested page, not the total across all pages. Example: with 45 matching
        /// rows and pageSize 20, page 1 gives 20, page 3 gives 5 and page 4 gives 0. An exception
        /// gives 0 and is not logged.
        /// </summary>
        public int CountErrorLogs(string errorType, int pageSize, int currentPage, string domainName)
        {
            int count = 0;
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                int startRow = (currentPage - 1) * pageSize;
                int endRow = currentPage * pageSize + 1;

                string queryString = " Select tblErrorLogs.*   ";
                string tableSelectFrom = " From tblErrorLogs ";
                string rowNumber = " ROW_NUMBER() OVER (ORDER BY tblErrorLogs.DateTime1 DESC ) AS rowNum ";

                queryString = queryString + " , " + rowNumber;
                queryString += tableSelectFrom;
                string filter = " where (1=1) And (IsDeleted = @IsDeleted) And (ErrorType = @Error) ";
                if (errorType != null)
                {
                    filter += " And (ErrorName = @ErrorType) ";
                }
                if (!string.IsNullOrWhiteSpace(domainName) && !domainName.Equals("undefined", StringComparison.InvariantCultureIgnoreCase) && !domainName.Equals("All Projects", StringComparison.InvariantCultureIgnoreCase))
                    filter += " And (DomainName =  @DomainName) ";
                queryString += filter;
                queryString = " SELECT Count(*) FROM  ( " + queryString + " ) as q WHERE q.rowNum > " + startRow.ToString() + " AND q.rowNum < " + endRow.ToString();

                using (conn)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@PageSize", pageSize);
                        cmd.Parameters.AddWithValue("@CurrentPage", currentPage);
                        cmd.Parameters.AddWithValue("@ErrorType", (errorType != null ? errorType : (object)DBNull.Value));
                        cmd.Parameters.AddWithValue("@IsDeleted", "False");
                        cmd.Parameters.AddWithValue("@Error", "Migrator");
                        cmd.Parameters.AddWithValue("@Error", "Migrator");
                        if (!string.IsNullOrWhiteSpace(domainName) && !domainName.Equals("undefined", StringComparison.InvariantCultureIgnoreCase) && !domainName.Equals("All Projects", StringComparison.InvariantCultureIgnoreCase))
                            cmd.Parameters.AddWithValue("@DomainName", domainName);

                        conn.Open();
                        using (cmd)
                        {
                            // ExecuteScalar returns the COUNT(*) result as an object, and
                            // Convert.ToInt32 turns it into the int that is returned.
                            count = Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                }
            }
            catch (Exception)
            {
                return count;
            }
            return count;
        }
    }
}
