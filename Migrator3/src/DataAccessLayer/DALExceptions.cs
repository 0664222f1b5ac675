/*
 * Writes exception records to a SQLite table, reads them back one page at a time, newest first,
 * and empties the error and audit log tables. Each method builds its own connection from the
 * inherited connection string, runs one statement and lets using blocks dispose the connection and
 * command. No method rethrows. AddException writes a console message on failure, and the other
 * methods pass the error to ExceptionBusinessLayer.AddExceptionLog and return an empty list or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

using Migrator3.BusinessLayer;
using Migrator3.Models;

namespace Migrator3.DataAccessLayer
{
    public class DALExceptions : DALBase
    {        
        public void AddException(Exceptionlog exp)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                using (conn)
                {
                    // Values are bound as parameters. The timestamp stored is the local clock at
                    // insert time, not a value carried by the record.
                    SQLiteCommand cmd = new SQLiteCommand("INSERT INTO tblExceptions (Controller,ActionName,Attribute,Exception,DateTime1) VALUES(@Controller, @Action, @Attribute, @Exception, @DateTime)", conn);
                    cmd.Parameters.AddWithValue("@Controller", exp.Controller);
                    cmd.Parameters.AddWithValue("@Action", exp.ActionName);
                    cmd.Parameters.AddWithValue("@Attribute", exp.Attribute);
                    cmd.Parameters.AddWithValue("@Exception", exp.Exp);
                    cmd.Parameters.AddWithValue("@DateTime", DateTime.Now);
                    conn.Open();
                    using (cmd)
                    {
                        int Rows = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception )
            {
                try
                {
                    // The close is tried again in case the failure happened before or during Open.
                    // Its own failure is ignored, so the only trace of the original error is the
                    // console message.
                    conn.Close();
                }
                catch (Exception )
                {
                }
                Console.Write("Exception");
            }
        }
        public List<Exceptionlog> ListExceptionLogs(int currentPage, int pageSize)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                // Page numbers start at 1 and both bounds are exclusive. For currentPage 3 and
                // pageSize 10, fromRowNum is 20 and toRowNum is 31, so the filter keeps rows 21 to
                // 30. For page 0 or below, no row qualifies.
                int fromRowNum = (currentPage - 1) * pageSize;
                int toRowNum = (currentPage * pageSize) + 1;

                string sql = " Select tblExceptions.*   ";
                string fromSql = " From tblExceptions ";

                // Rows are numbered by DateTime1 descending, so row 1 is the most recent
                // exception.
                string rowNumber = " ROW_NUMBER() OVER (ORDER BY tblExceptions.DateTime1 DESC ) AS rowNum ";

                sql = sql + " , " + rowNumber;
                sql += fromSql;

                // The row numbers exist only inside the subquery, so the page filter is applied in
                // an outer SELECT. The bounds are integers formatted straight into the SQL text.
                sql = " SELECT * FROM  ( " + sql + " ) as q WHERE q.rowNum > " + fromRowNum.ToString() +
                " AND q.rowNum < " + toRowNum.ToString();

                List<Exceptionlog> list = new List<Exceptionlog>();
                using (conn)
                {
                    SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                    cmd.Parameters.AddWithValue("@PageSize", pageSize);
                    cmd.Parameters.AddWithValue("@CurrentPage", currentPage);

                    conn.Open();
                    using (cmd)
                    {
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        using (reader)
                        {
                            while (reader.Read())
                            {
                                Exceptionlog exp = new Exceptionlog();
                                exp.Id = Convert.ToInt32(reader["Id"]);
                                exp.Controller = reader["Controller"].ToString();
                                exp.ActionName = reader["ActionName"].ToString();
                                exp.Attribute = reader["Attribute"].ToString();
                                exp.Exp = reader["Exception"].ToString();
                                // DateTime1 is read as text and parsed. A value that doesn't parse
                                // throws, and the catch then discards the whole page.
                                DateTime dt = DateTime.Parse(reader["DateTime1"].ToString());
                                exp.DateTime = dt;

                                list.Add(exp);
                            }

                            // Returning here still disposes the reader, the command and the
                            // connection as control leaves each using block.
                            return list;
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
                catch (Exception )
                {
                }

                // The page number is logged as the attribute. The empty list returned here looks
                // the same to callers as a page with no rows.
                ExceptionBusinessLayer bl = new ExceptionBusinessLayer();
                bl.AddExceptionLog("DALExceptions", "ListExceptionLogs", "Page=" + currentPage.ToString(), ex.ToString());

                return new List<Exceptionlog>();
            }
        }
        public bool DeleteErrorLogs()
        {
            bool retVal = false;
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {               

                // There is no WHERE clause, so every row of tblErrorLogs is removed.
                // tblExceptions, which the other methods use, is not touched.
                string sql = " Delete from tblErrorLogs "; 

                List<Exceptionlog> list = new List<Exceptionlog>();
                using (conn)
                {
                    SQLiteCommand cmd = new SQLiteCommand(sql, conn);

                    conn.Open();
                    using (cmd)
                    {
                        int Rows = cmd.ExecuteNonQuery();

                    }

                    // This is set only if the delete finished without throwing. It is true even
                    // when the table was already empty and zero rows were removed.
                    retVal = true;

                }
            }
            catch (Exception ex)
            {
                try
                {
                    conn.Close();
                }
                catch (Exception )
                {
                }

                ExceptionBusinessLayer bl = new ExceptionBusinessLayer();
                // The attribute argument is null because there is no page or key to report.
                bl.AddExceptionLog("DALExceptions", "DeleteErrorLogs", null, ex.ToString());
            }
            return retVal;
        }

        public bool DeleteAuditLogs()
        {
            bool retVal = false;
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {

                // This empties all of tblAuditLogs in one statement, with the same success and
                // failure handling as DeleteErrorLogs.
                string sql = " Delete from tblAuditLogs ";

                List<Exceptionlog> list = new List<Exceptionlog>();
                using (conn)
                {
                    SQLiteCommand cmd = new SQLiteCommand(sql, conn);

                    conn.Open();
                    using (cmd)
                    {
                        int Rows = cmd.ExecuteNonQuery();

                    }

                    retVal = true;

                }
            }
            catch (Exception ex)
            {
                try
                {
                    conn.Close();
                }
                catch (Exception )
                {
                }

                ExceptionBusinessLayer bl = new ExceptionBusinessLayer();
                bl.AddExceptionLog("DALExceptions", "DeleteAuditLogs", null, ex.ToString());
            }
            // This returns false when the delete threw and the failure was passed to the exception
            // log.
            return retVal;
        }
    }
}
