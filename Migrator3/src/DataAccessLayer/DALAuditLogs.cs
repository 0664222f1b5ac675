/*
 * Pages and counts rows of tblAuditLogs, on top of the scheduler's audit log writer. Both public
 * methods build their SQL with PageQuery and bind values with AddParameters, and each opens its
 * own SQLite connection per call. A filter clause is added only for a non-null value. The rows are
 * numbered newest first, and only the requested window of that numbering is returned.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Migrator3.Helpers;
using Migrator3.Models;

namespace Migrator3.DataAccessLayer
{
    /// <summary>
    /// The scheduler's audit log writer, with the web app's list and count over the same
    /// tblAuditLogs columns (ActionName, ActionDate, ActionTime).
    /// </summary>
    public class DALAuditLogs : Migrator_Scheduler.DataAccessLayer.DALAuditLogs
    {
        /// <summary>
        /// Read once when the instance is constructed and reused by every query it runs.
        /// </summary>
        private readonly string _connectionString = new AppSetting().GetConnectionString();

        /// <summary>
        /// One page of audit logs, newest first; currentPage starts at 1. ActionBy, ActionOn and
        /// ActionType of the filter narrow the list when set.
        /// </summary>
        public IEnumerable<AuditLogs> ListAuditLogs(AuditLogs filter, int pageSize, int currentPage)
        {
            var list = new List<AuditLogs>();
            using (var conn = new SQLiteConnection(_connectionString))
            using (var cmd = new SQLiteCommand(PageQuery("*", filter.ActionBy, filter.ActionOn, filter.ActionType), conn))
            {
                // All five parameters are bound even when PageQuery left out a filter clause;
                // SQLite ignores the names the statement never uses.
                AddParameters(cmd, pageSize, currentPage, filter.ActionBy, filter.ActionOn, filter.ActionType);
                conn.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Unparseable ActionDate or ActionTime text throws out of this method,
                        // because no catch is present.
                        list.Add(new AuditLogs
                        {
                            ActionBy = dr["ActionBy"].ToString(),
                            Action = dr["ActionName"].ToString(),
                            ActionType = dr["ActionType"].ToString(),
                            ActionOn = dr["ActionOn"].ToString(),
                            ActionDescription = dr["ActionDescription"].ToString(),
                            ActionDateTime = DateTime.Parse(dr["ActionDate"].ToString()).Date + TimeSpan.Parse(dr["ActionTime"].ToString())
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// As CountErrorLogs: the number of rows in the requested page's window. A blank
        /// domainName, "undefined" or "All Projects" means no filter on ActionOn.
        /// </summary>
        public int CountAuditLogs(string actionType, int pageSize, int currentPage, string domainName)
        {
            if (string.IsNullOrWhiteSpace(domainName) || domainName.Equals("undefined", StringComparison.InvariantCultureIgnoreCase) || domainName.Equals("All Projects", StringComparison.InvariantCultureIgnoreCase))
            {
                // A null domainName makes PageQuery leave out the ActionOn clause.
                domainName = null;
            }
            using (var conn = new SQLiteConnection(_connectionString))
            using (var cmd = new SQLiteCommand(PageQuery("Count(*)", null, domainName, actionType), conn))
            {
                AddParameters(cmd, pageSize, currentPage, null, domainName, actionType);
                conn.Open();
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        private static string PageQuery(string select, string actionBy, string actionOn, string actionType)
        {
            var filter = " WHERE IsDeleted = 'False'";
            // Only the column is lowercased for ActionBy, so a filter value with capitals never
            // matches. ActionType lowers both sides and ignores case.
            if (actionBy != null) filter += " AND lower(ActionBy) = @ActionBy";
            if (actionOn != null) filter += " AND ActionOn = @ActionOn";
            if (actionType != null) filter += " AND lower(ActionType) = lower(@ActionType)";
            // Numbering happens after the filters and orders by ActionDate and then ActionTime, so
            // rowNum 1 is the newest matching row.
            return "SELECT " + select + " FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY ActionDate DESC, ActionTime DESC) AS rowNum FROM tblAuditLogs" + filter + ") AS q WHERE q.rowNum > @Start AND q.rowNum <= @End";
        }

        private static void AddParameters(SQLiteCommand cmd, int pageSize, int currentPage, string actionBy, string actionOn, string actionType)
        {
            // Example: currentPage 3 with pageSize 20 gives Start 40 and End 60, which keeps
            // rowNum 41 through 60. With currentPage 0, End is 0 and no row is returned.
            cmd.Parameters.AddWithValue("@Start", (currentPage - 1) * pageSize);
            cmd.Parameters.AddWithValue("@End", currentPage * pageSize);
            cmd.Parameters.AddWithValue("@ActionBy", actionBy);
            cmd.Parameters.AddWithValue("@ActionOn", actionOn);
            cmd.Parameters.AddWithValue("@ActionType", actionType);
        }
    }
}
