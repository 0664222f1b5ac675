/*
 * Provides the SQLite reads and writes for system user accounts, plus a lookup of enabled
 * services. Deletion is a flag: rows stay in the table with IsDeleted set to the text "True", and
 * every user read here filters on IsDeleted = "False", so a user removed by DeleteUser drops out
 * of GetUser and the paged list. Each method opens a fresh connection from the inherited
 * _connectionString, and passwords pass through the inherited _securePassword.Encrypt before they
 * are stored or compared. Errors are caught and written through
 * ExceptionBusinessLayer.AddExceptionLog. The method then returns null, false, zero or an empty
 * list instead of throwing, or, in DeleteUser, simply ends.
 */
using System;
using Migrator3.Models;
using System.Data.SQLite;
using Migrator3.BusinessLayer;
using Migrator3.Helpers;
using System.Collections.Generic;

namespace Migrator3.DataAccessLayer
{
    public class DALSystemUser : DALBase
    {
        #region Public Methods
        /// <summary>
        /// Finds one non-deleted user matching whichever of UserId, UserName and UserPassword are
        /// set in the model; an unset field adds no condition. For example {UserId=0,
        /// UserName="Admin", UserPassword="x"} matches lower(UserName)="admin" together with the
        /// encrypted "x", so name and password must both match. Returns null when nothing matches
        /// or on error.
        /// </summary>
        public SystemUser GetUser(SystemUser user)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            using (conn)
            {                
                try
                {
                    // (1==1) is always true, which lets each optional filter be appended with a
                    // leading And.
                    string sqlCommand = "Select * From tblSystemUsers WHERE (1==1) AND (IsDeleted=@IsDeleted)";

                    int userid = user.UserId;
                    // The name is lowered here and the column through lower(), so the match
                    // ignores case.
                    string username = (user.UserName ?? "").ToLower();
                    // The plain password is encrypted before comparison, so the stored column must
                    // hold the same encrypted form that AddUser writes.
                    string password = (string.IsNullOrEmpty(user.UserPassword)) ? "" : _securePassword.Encrypt(user.UserPassword);

                    if (userid != 0)
                    { sqlCommand = sqlCommand + " And (UserId = @UserId)"; }
                    if (username != "")
                    { sqlCommand = sqlCommand + " And (lower(UserName) = @Username)"; }
                    if (password != "")
                    { sqlCommand = sqlCommand + " And (UserPassword = @UserPassword)"; }

                    SQLiteCommand comm = new SQLiteCommand(sqlCommand, conn);
                    // IsDeleted is compared as the text "False", the same value AddUser writes and
                    // DeleteUser replaces.
                    comm.Parameters.AddWithValue("IsDeleted", "False");
                    comm.Parameters.AddWithValue("UserId", userid);
                    comm.Parameters.AddWithValue("Username", username);
                    comm.Parameters.AddWithValue("UserPassword", password);
                    conn.Open();
                    using (comm)
                    {
                        SQLiteDataReader reader = comm.ExecuteReader();
                        using (reader)
                        {
                            // Only the first matching row is mapped, and the password column is
                            // not copied into the returned model.
                            if (reader.Read())
                            {
                                SystemUser u = new SystemUser();
                                u.UserId = Convert.ToInt32(reader["UserId"]);
                                u.RoleId = Convert.ToInt32(reader["RoleId"]);
                                u.UserName = reader["UserName"].ToString();
                                conn.Close();
                                return u;
                            }
                            return null;
                        }
                    }
                }
                catch (Exception exc)
                {
                    try { conn.Close(); } catch (Exception) { }
                    ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                    excBusinessLayer.AddExceptionLog("DALSystemUsers", "GetUser", "NIL", exc.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// Inserts when UserId is 0; otherwise it updates only the stored password of that UserId
        /// and leaves the name and role unchanged. Returns true when at least one row was affected,
        /// so an update for a UserId with no row returns false. Errors are logged with the user
        /// name and also return false.
        /// </summary>
        public bool AddUser(SystemUser user)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                string sqlCommand;

                int userid = user.UserId;
                if (userid == 0)
                { sqlCommand = "INSERT INTO tblSystemUsers (RoleId,UserName,UserPassword,IsDeleted) VALUES(@RoleId, @UserName, @Password, @IsDeleted)"; }
                else
                { sqlCommand = "UPDATE tblSystemUsers SET UserPassword=@Password WHERE UserId=@UserId"; }

                using (conn)
                {
                    SQLiteCommand comm = new SQLiteCommand(sqlCommand, conn);
                    // The placeholders of both statements are bound together, so one binding block
                    // serves the insert and the update.
                    comm.Parameters.AddWithValue("@UserId", (user.UserId == 0) ? (object)DBNull.Value : user.UserId);
                    comm.Parameters.AddWithValue("@UserName", user.UserName);
                    // The password is encrypted on both paths, in the form GetUser compares
                    // against.
                    comm.Parameters.AddWithValue("@Password", _securePassword.Encrypt(user.UserPassword));
                    comm.Parameters.AddWithValue("@RoleId", user.RoleId);
                    // New rows start as not deleted, using the same "False" text that the reads
                    // filter on.
                    comm.Parameters.AddWithValue("@IsDeleted", "False");
                    conn.Open();
                    using (comm)
                    {
                        int rows = comm.ExecuteNonQuery();
                        if (rows == 0) return false;
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                try { conn.Close(); } catch (Exception) { }
                ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                excBusinessLayer.AddExceptionLog("DALSystemUser", "AddUser", "UserName=" + user.UserName, exc.ToString());
                return false;              
            }
        }

        /// <summary>
        /// Returns one page of non-deleted users, paged in UserName order and optionally filtered
        /// by name and role; a roleId of 0 and a null or empty userName each mean no filter. On
        /// error it logs and returns an empty list, so an empty result alone does not tell a
        /// failure from no matches.
        /// </summary>
        public List<SystemUser> SystemUsers_List(
            string userName,
            int roleId,
            int page,
            int pageSize)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                // The window keeps row numbers strictly between startRow and endRow. For page 2
                // with pageSize 10, startRow is 10 and endRow is 21, so rows 11 to 20 are
                // returned. A page below 1 or a pageSize of 0 yields no rows.
                int startRow = (page - 1) * pageSize;
                int endRow = (page) * pageSize + 1;
                string SQLstatement = " Select tblSystemUsers.*   ";
                string fromStatement = " From tblSystemUsers ";
                // ROW_NUMBER numbers the filtered rows by UserName ascending, so the page
                // boundaries follow name order.
                string rowNumber = " ROW_NUMBER() OVER (ORDER BY tblSystemUsers.UserName ASC ) AS Row_Number   ";

                // Add the Row Number
                SQLstatement = SQLstatement + " , " + rowNumber;
                SQLstatement += fromStatement;
                string whereStatement = " where (1=1) And (IsDeleted = @IsDeleted) ";

                // Add the Filter Here

                if (!string.IsNullOrEmpty(userName))
                {
                    // With '%' only in front, this matches user names that end with the given
                    // text, so "min" matches "admin".
                    whereStatement += " And (UserName LIKE '%' || @Username) ";
                }

                if (roleId != 0)
                {
                    whereStatement += " And (RoleId = @RoleId) ";
                }               

                // Add Where to SQLstatement
                SQLstatement += whereStatement;

                // Wrap to find Top recods
                SQLstatement = " SELECT * FROM  ( " + SQLstatement + " ) as q WHERE q.Row_Number > " + startRow + " AND q.Row_Number < " + endRow;
                // startRow and endRow are integers computed above and are spliced into the SQL
                // text directly, while the filter values stay as parameters.
                List<SystemUser> users = new List<SystemUser>();
                using (conn)
                {
                    SQLiteCommand comm = new SQLiteCommand(SQLstatement, conn);
                    // NULL is bound for a filter whose condition was not appended.
                    comm.Parameters.AddWithValue("@Username", (!string.IsNullOrEmpty(userName)) ? (object)userName : DBNull.Value);                    
                    comm.Parameters.AddWithValue("@RoleId", (roleId == 0) ? (object)DBNull.Value : roleId);                    
                    comm.Parameters.AddWithValue("@CurrentPage", page);
                    comm.Parameters.AddWithValue("@PageSize", pageSize);
                    comm.Parameters.AddWithValue("@IsDeleted", "False");                   
                    conn.Open();
                    using (comm)
                    {
                        SQLiteDataReader reader = comm.ExecuteReader();
                        using (reader)
                        {
                            // Only UserId, RoleId and UserName are mapped; passwords are not
                            // loaded into the list.
                            while (reader.Read())
                            {
                                SystemUser user = new SystemUser();
                                user.UserId = Convert.ToInt32(reader["UserId"]);
                                user.RoleId = Convert.ToInt32(reader["RoleId"]);
                                user.UserName = reader["UserName"].ToString();
                                users.Add(user);
                            }
                            return users;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                try { conn.Close(); } catch (Exception) { }
                ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                excBusinessLayer.AddExceptionLog("DALSystemUser", "SystemUsers_List", "NIL", exc.ToString());
                List<SystemUser> systemUsers = new List<SystemUser>();
                return systemUsers;
            }
        }

        /// <summary>
        /// Same filters and row window as SystemUsers_List, so it counts the rows on the requested
        /// page, at most pageSize, not the total matches. Returns 0 on any error, which is logged.
        /// </summary>
        public int SystemUsers_Count(
            string userName,
            int roleId,
            int page,
            int pageSize)
        {
            int recordCount = 0;
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                int startRow = (page - 1) * pageSize;
                int endRow = (page) * pageSize + 1;
                string SQLstatement = " Select tblSystemUsers.*   ";
                string fromStatement = " From tblSystemUsers ";
                string rowNumber = " ROW_NUMBER() OVER (ORDER BY tblSystemUsers.UserName ASC ) AS Row_Number   ";

                // Add the Row Number
                SQLstatement = SQLstatement + " , " + rowNumber;
                SQLstatement += fromStatement;
                string whereStatement = " where (1=1) And (IsDeleted = @IsDeleted) ";

                // Add the Filter Here

                if (!string.IsNullOrEmpty(userName))
                {
                    whereStatement += " And (UserName LIKE '%' || @Username) ";
                }

                if (roleId != 0)
                {
                    whereStatement += " And (RoleId = @RoleId) ";
                }            

                // Add Where to SQLstatement
                SQLstatement += whereStatement;

                // Wrap to find Top recods
                SQLstatement = " SELECT Count(*) FROM  ( " + SQLstatement + " ) as q WHERE q.Row_Number > " + startRow + " AND q.Row_Number < " + endRow;
                List<SystemUser> users = new List<SystemUser>();
                using (conn)
                {
                    SQLiteCommand comm = new SQLiteCommand(SQLstatement, conn);
                    comm.Parameters.AddWithValue("@Username", (!string.IsNullOrEmpty(userName)) ? (object)userName : DBNull.Value);                    
                    comm.Parameters.AddWithValue("@RoleId", (roleId == 0) ? (object)DBNull.Value : roleId);                    
                    comm.Parameters.AddWithValue("@CurrentPage", page);
                    comm.Parameters.AddWithValue("@PageSize", pageSize);
                    comm.Parameters.AddWithValue("@IsDeleted", "False");
                    conn.Open();
                    using (comm)
                    {
                        // For page 3 with pageSize 10 and 25 matching users, the window covers
                        // rows 21 to 30 and the count is 5.
                        recordCount = Convert.ToInt32(comm.ExecuteScalar());
                    }
                    return recordCount;
                }
            }
            catch (Exception exc)
            {
                ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                excBusinessLayer.AddExceptionLog("DALSystemUser", "SystemUsers_Count", "NIL", exc.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Marks the user deleted by setting IsDeleted to "True" rather than removing the row, so
        /// later GetUser and list calls skip it. The affected row count is not checked and nothing
        /// is returned. A UserId with no row and a database error both end without a signal to the
        /// caller; only the error is logged.
        /// </summary>
        public void DeleteUser(int userId)
        {
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                using (conn)
                {
                    SQLiteCommand comm = new SQLiteCommand("UPDATE tblSystemUsers SET IsDeleted=@IsDeleted WHERE UserId=@UserId", conn);
                    comm.Parameters.AddWithValue("@UserId", userId);
                    comm.Parameters.AddWithValue("@IsDeleted", "True");
                    conn.Open();
                    using (comm)
                    {
                        int rows = comm.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exc)
            {
                try { conn.Close(); } catch (Exception) { }
                ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                SystemUser user = new SystemUser();
                user.UserId = userId;
                // The name is looked up to label the log entry; GetUser returns null for a missing
                // or already deleted user, or when the database cannot be read, and then no name is logged.
                excBusinessLayer.AddExceptionLog("DalSystemUser", "DeleteUser", GetUser(user)?.UserName, exc.ToString());
            }
        }

        /// <summary>
        /// Returns the rows of tblServices whose ConfigState is the text "True", mapped to
        /// GoogleServices with id, service name and action name. Convert.ToString turns NULL names
        /// into empty strings. On error it logs and returns null rather than an empty list, so
        /// callers must check for null.
        /// </summary>
        public List<GoogleServices> ListServices()
        {
            List<GoogleServices> googleServicesList = new List<GoogleServices>();
            SQLiteConnection conn = new SQLiteConnection(_connectionString);
            try
            {
                using (conn)
                {
                    string sqlCommand = @"Select * FROM tblServices WHERE ConfigState = @ConfigState";
                    SQLiteCommand comm = new SQLiteCommand(sqlCommand, conn);
                    comm.Parameters.AddWithValue("@ConfigState", "True");
                    conn.Open();
                    using (comm)
                    {
                        SQLiteDataReader reader = comm.ExecuteReader();
                        using (reader)
                        {
                            while (reader.Read())
                            {
                                GoogleServices services = new GoogleServices();
                                services.ServiceId = Convert.ToInt32(reader["ServiceId"]);
                                services.ServiceName = Convert.ToString(reader["ServiceName"]);
                                services.ActionName = Convert.ToString(reader["ActionName"]);
                                googleServicesList.Add(services);
                            }
                        }
                    }
                    // The return happens inside the using block, so the connection is disposed on
                    // the way out.
                    return googleServicesList;
                }
            }
            catch (Exception exc)
            {
                try { conn.Close(); } catch (Exception) { }
                ExceptionBusinessLayer excBusinessLayer = new ExceptionBusinessLayer();
                excBusinessLayer.AddExceptionLog("DALSystemUser", "ListServices", "NIL", exc.ToString());
                return null;
            }
        }

        #endregion
    }
}
