/*
 * Reads one permission row from the SQLite table tblPermissions, matched on role id and action id,
 * and maps its columns onto a Permissions object. Errors are handed to ExceptionBusinessLayer for
 * logging, so callers only ever see a result or null.
 */
using System;
using System.Data.SQLite;
using Migrator3.Models;
using Migrator3.BusinessLayer;
using Migrator3.Helpers;

namespace Migrator3.DataAccessLayer
{
    /// <summary>
    /// Uses _connectionString, which is not declared here and so comes from DALBase.
    /// </summary>
    public class DALPermissions : DALBase
    {
        #region Public Methods
        /// <summary>
        /// Returns the first row matching both the role and the action, or null when none matches
        /// or the query fails; failures are logged, not thrown.
        /// </summary>
        public Permissions Permissions_Get(Permissions permissions)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            // The using block disposes the connection on every return path, including the return
            // from the catch block.
            using (conn)
            {
                try
                {
                    SQLiteCommand comm = new SQLiteCommand("SELECT * FROM tblPermissions WHERE RoleId=@RoleId AND ActionId=@ActionID", conn);
                    comm.Parameters.AddWithValue("@RoleId", permissions.RoleId);
                    comm.Parameters.AddWithValue("@ActionID", permissions.ActionId);
                    // Opening inside the try means a failed connection is logged and returns null
                    // instead of throwing.
                    conn.Open();
                    using (comm)
                    {
                        SQLiteDataReader reader = comm.ExecuteReader();
                        using (reader)
                        {
                            // Only the first row is read, so if several rows share a role and
                            // action, the rest are ignored.
                            if (reader.Read())
                            {
                                Permissions p = new Permissions();
                                // A DBNull in an integer column makes Convert.ToInt32 throw, which
                                // ends in the catch and returns null.
                                p.PermissionId = Convert.ToInt32(reader["PermissionId"]);
                                p.RoleId = Convert.ToInt32(reader["RoleId"]);
                                p.ActionId = Convert.ToInt32(reader["ActionId"]);
                                p.Permission = reader["Permission"].ToString();
                                conn.Close();
                                return p;
                            }
                            return null;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Closing is wrapped so a second failure cannot escape the handler and hide
                    // the logged exception.
                    try { conn.Close(); } catch (Exception) { }
                    ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                    // exc.ToString() records the message and the stack trace.
                    excBusinessLayer.AddExceptionLog("DALPermissions", "Permissions_Get", "NIL", exc.ToString());
                    return null;
                }
            }
        }
        #endregion
    }
}
