/*
 * Stores per-user permissions on a domain in the SQLite table tblDomainPermissions, and deletes
 * them by setting a flag rather than removing the row. Each method opens its own connection from
 * the inherited _connectionString and runs one parameterized statement. The using block closes
 * that connection when the method ends. Failures are not thrown to the caller. They are written
 * through ExceptionBusinessLayer.AddExceptionLog, and the read method then returns an empty
 * DomainPermission. The IsDeleted flag is stored as the text "False" or "True", and the lookup and
 * delete methods depend on that exact spelling.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using System;
using System.Data.SQLite;
using System.Web;

namespace Migrator3.DataAccessLayer
{
    public class DALDomainPermissions : DALBase
    {
        /// <summary>
        /// Inserts a new row when PermissionId is 0 and otherwise updates the row with that id. The
        /// UPDATE does not touch IsDeleted, so a row already flagged by DomainPermission_Delete
        /// stays deleted after an update. Example: PermissionId 0 inserts a new row with IsDeleted
        /// "False". PermissionId 7 rewrites DomainId, UserId and Permission on row 7. The method
        /// returns nothing and swallows errors, so a failed write only shows up in the exception
        /// log.
        /// </summary>
        public void DomainPermission_AddUpdate(DomainPermission domainPermission)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                try
                {
                    string queryString;
                    int id = domainPermission.PermissionId;
                    if (id == 0)
                    {
                        queryString = @"INSERT INTO tblDomainPermissions (DomainId,UserId,Permission,IsDeleted) Values(@DomainId, @UserId, @Permission, @IsDeleted)";
                    }
                    else
                    {
                        queryString = @"UPDATE tblDomainPermissions SET DomainId = @DomainId,  UserId = @UserId, Permission = @Permission WHERE PermissionId = @PermissionId";
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@PermissionId", domainPermission.PermissionId == 0 ? DBNull.Value : (object)domainPermission.PermissionId);
                        cmd.Parameters.AddWithValue("@DomainId", domainPermission.DomainId);
                        cmd.Parameters.AddWithValue("@UserId", domainPermission.UserId);
                        cmd.Parameters.AddWithValue("@Permission", domainPermission.Permission);
                        
                        // Only the INSERT text reads @IsDeleted, so every newly inserted
                        // permission starts as not deleted.
                        cmd.Parameters.AddWithValue("@IsDeleted", "False");
                        
                        conn.Open();
                        using (cmd)
                        {
                            int rowsAffted = cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Closing is wrapped in its own try so that a failure while closing cannot
                    // replace the original exception before it is logged.
                    try
                    {
                        conn.Close();
                    }
                    catch (Exception)
                    {

                    }

                    ExceptionBusinessLayer exceptionBusinessLayer = new ExceptionBusinessLayer();
                    exceptionBusinessLayer.AddExceptionLog("DALDomainPermissions", "DomainPermission_AddUpdate", "Domain ID= " + domainPermission.DomainId.ToString(), ex.ToString());
                }
            }
        }
        /// <summary>
        /// Only DomainId and UserId are read from the argument. The first non-deleted matching row
        /// is copied into a new object. If nothing matches or the query fails, a freshly
        /// constructed DomainPermission comes back instead of null, so callers must inspect its
        /// fields to tell "not found" apart from a real result.
        /// </summary>
        public DomainPermission DomainPermission_Get(DomainPermission domainPermission)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                try
                {
                    // Testing IsDeleted != "True" rather than = "False" also keeps rows whose flag
                    // holds some other non-null text. A row whose flag is NULL fails the
                    // comparison in SQL and is left out.
                    string queryString = @"SELECT * FROM tblDomainPermissions WHERE DomainId = @DomainId AND UserId = @UserId AND IsDeleted != @IsDeleted";

                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@DomainId", domainPermission.DomainId);
                        cmd.Parameters.AddWithValue("@UserId", domainPermission.UserId);
                        cmd.Parameters.AddWithValue("@IsDeleted", "True");

                        conn.Open();
                        using (cmd)
                        {
                            using (SQLiteDataReader dr = cmd.ExecuteReader())
                            {
                                // The loop body returns on the first row it reads. There is no
                                // ORDER BY, so if several rows match, SQLite's row order decides
                                // which one is returned.
                                while (dr.Read())
                                {
                                    DomainPermission _domainPermission = new DomainPermission();
                                    _domainPermission.PermissionId = Convert.ToInt32(dr["PermissionId"]);
                                    _domainPermission.DomainId = Convert.ToInt32(dr["DomainId"]);
                                    _domainPermission.UserId = Convert.ToInt32(dr["UserId"]);
                                    _domainPermission.Permission = dr["Permission"].ToString();
                                    
                                    conn.Close();
                                    return _domainPermission;
                                }
                                // Reached only when the reader yields no row at all.
                                return new DomainPermission();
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
                    exceptionBusinessLayer.AddExceptionLog("DALDomainPermissions", "DomainPermission_Get", "Domain ID= " + domainPermission.DomainId.ToString(), ex.ToString());
                    return new DomainPermission();
                }
            }
        }
        /// <summary>
        /// Soft-deletes by setting IsDeleted to "True". A zero argument drops that filter: (5, 0)
        /// flags every permission on domain 5, (0, 9) flags every permission of user 9, and (0, 0)
        /// flags every row in the table. The "(1 = 1)" lets each optional clause be appended with a
        /// leading "And".
        /// </summary>
        public void DomainPermission_Delete(int domainId , int userId)
        {
            using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
            {
                try
                {
                    string queryString = @"UPDATE tblDomainPermissions Set IsDeleted = @IsDeleted where (1 = 1)";
                    if (userId != 0)
                    {
                        queryString += " And (UserId = @UserId)";
                    }
                    if (domainId != 0)
                    {
                        queryString += " And (DomainId = @DomainId)";
                    }

                    using (SQLiteCommand cmd = new SQLiteCommand(queryString, conn))
                    {
                        cmd.Parameters.AddWithValue("@UserId", userId == 0 ? DBNull.Value : (object)userId);
                        cmd.Parameters.AddWithValue("@DomainId", domainId == 0 ? DBNull.Value : (object)domainId);
                        cmd.Parameters.AddWithValue("@IsDeleted", "True");


                        conn.Open();
                        using (cmd)
                        {
                            int rowsAffted = cmd.ExecuteNonQuery();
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
                    exceptionBusinessLayer.AddExceptionLog("DALDomainPermissions", "DomainPermission_Delete", "Domain ID= " + domainId.ToString(), ex.ToString());
                }
            }
        }
    }
}
