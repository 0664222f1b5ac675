/*
 * Stores and reads migration domain records in the SQLite table tblDomains, where deletion is a
 * soft flag held as the text 'True' or 'False'. On top of those records it builds the domain
 * operations the rest of the application calls. Writers (AddUpdate, UpdateState) encrypt passwords
 * through the inherited _securePassword and store zero or missing ports and counts as NULL.
 * Readers turn NULL back into 0, or into 30 for ConcurrentMailboxSize, and decrypt the passwords.
 * GetDomain is the shared lookup that DeleteDomain, CompleteDomain, VerifyServer and
 * VerifyServerEWS use before they act. A Windows scheduled task per domain runs an external
 * scheduler every 30 minutes, while SchedulerUpdate and CompleteDomain move domains between states
 * 5, 7 and 9 and mailboxes to state 4.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Migrator3.BusinessLayer;
using Migrator3.Helpers;
using Migrator3.Models;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32.TaskScheduler;
using S22.Imap;
using System.Data.SQLite;
using Mailbox = Migrator3.Models.Mailbox;

namespace Migrator3.DataAccessLayer
{
    /// <summary>
    /// Depends on _connectionString, _securePassword and _setting, which come from DALBase and are
    /// not assigned here. Each database method opens its own connection for a single call, so no
    /// connection state is carried from one call to the next.
    /// </summary>
    public class DALDomain : DALBase
    {
        /// <summary>
        /// Used by most catch blocks here. ListDomainByPage, DeleteDomainFromDb and
        /// VerifyExchangeCredentials create their own ExceptionBusinessLayer instances instead.
        /// </summary>
        readonly ExceptionBusinessLayer _exceptionBusinessLayer = new ExceptionBusinessLayer();
        /// <summary>
        /// Records the user-facing verification failures that the three Verify methods write when a
        /// server or credential check fails.
        /// </summary>
        readonly ErrorLogsBusinessLayer _errorLogBusinessLayer = new ErrorLogsBusinessLayer();
        /// <summary>
        /// Supplies the message templates that the Verify methods return. VerifyServer formats its
        /// template with the server name as argument {0}.
        /// </summary>
        readonly MessagesBussinessLayer _messagesBusinessLayer = new MessagesBussinessLayer();

        /// <summary>
        /// NOTES:
        /// CreatedDate and MigrationStartedAt and CompletedAt will not be updated.
        /// </summary>
        /// <param name="domain"></param>
        public void AddUpdate(Domain domain)
        {
            // The connection is created before the try so that the catch block can still reach it.
            var con = new SQLiteConnection(_connectionString);
            try
            {
                using(con)
                {

                    // DomainId 0 marks a new record and selects the INSERT below. Any other value
                    // updates the row with that id; an id that matches no row updates nothing and
                    // raises no error.
                    int id = domain.DomainId;

                    string sql;
                    // IsDeleted is written as the text 'False'.
                    if (id == 0)
                        sql = "INSERT INTO tblDomains (StateId, DomainName, SourceServer, SourceServerPort, SourceServerPortType, TargetServer, TargetServerPort, TargetServerPortType,TargetExchangeUsername,TargetExchangePassword,IsDeleted,TargetExchangeOUPath,AdminId,Is365,ConcurrentMailboxes,SourceEWS,TargetEWS, SourceServerAdminUsername, SourceServerAdminPassword, TargetServerAdminUsername, TargetServerAdminPassword, DomainGuid, ConcurrentMailboxSize, TargetFolderPrefix, MigrationType, IsSourceServerOAuth, SourceServerOAuthSettings, IsTargetServerOAuth, TargetServerOAuthSettings) VALUES(@StateId, @DomainName, @SourceServer, @SourceServerPort, @SourceServerPortType, @TargetServer, @TargetServerPort, @TargetServerPortType, @TargetExchangeUsername, @TargetExchangePassword, 'False', @TargetExchangeOUPath, @AdminId, @Is365, @ConcurrentMailboxes, @SourceEWS, @TargetEWS, @SourceAdminUsername, @SourceAdminPassword, @TargetAdminUsername, @TargetAdminPassword, @DomainGuid, @ConcurrentMailboxSize, @TargetFolderPrefix, @MigrationType, @SourceServerAuthType, @SourceServerOAuthSettings, @TargetServerAuthType, @TargetServerOAuthSettings)";
                    else{ // do update
                        // The UPDATE leaves IsDeleted and DomainGuid as they are. A soft-deleted
                        // domain therefore stays deleted, and its GUID cannot be changed through
                        // this path.
                        sql =
                   "UPDATE tblDomains SET StateId = @StateId, DomainName = @DomainName, SourceServer = @SourceServer, SourceServerPort = @SourceServerPort, SourceServerPortType = @SourceServerPortType, TargetServer = @TargetServer, AdminId = @AdminId, TargetServerPort = @TargetServerPort, TargetServerPortType = @TargetServerPortType, TargetExchangeUsername = @TargetExchangeUsername, TargetExchangePassword = @TargetExchangePassword, TargetExchangeOUPath = @TargetExchangeOUPath, Is365 = @Is365, ConcurrentMailboxes = @ConcurrentMailboxes, ConcurrentMailboxSize = @ConcurrentMailboxSize, TargetFolderPrefix = @TargetFolderPrefix, SourceEWS = @SourceEWS, TargetEWS = @TargetEWS, MigrationType = @MigrationType,  SourceServerAdminUsername = @SourceAdminUsername, SourceServerAdminPassword = @SourceAdminPassword, TargetServerAdminUsername = @TargetAdminUsername, TargetServerAdminPassword = @TargetAdminPassword, IsSourceServerOAuth = @SourceServerAuthType, SourceServerOAuthSettings = @SourceServerOAuthSettings, IsTargetServerOAuth = @TargetServerAuthType, TargetServerOAuthSettings = @TargetServerOAuthSettings WHERE DomainId = @DomainId";
                    }

                    var cmd = new SQLiteCommand(sql, con);

                    // Parameters that the chosen statement does not reference (@DomainId on insert)
                    // are ignored by SQLite. That is why one parameter set can serve both the
                    // INSERT and the UPDATE.
                    cmd.Parameters.AddWithValue("@DomainId", id);
                    // StateId 0 is stored as 5, the same state SchedulerUpdate gives a domain with
                    // no mailboxes or only state-1 mailboxes.
                    cmd.Parameters.AddWithValue("@StateId", domain.StateId == 0 ? 5 : domain.StateId);
                    // Names are stored lower-cased, which GetDomain's name lookup and the task
                    // path built in AddScheduler both rely on. A null DomainName throws here, and
                    // the save is then only logged.
                    cmd.Parameters.AddWithValue("@DomainName", domain.DomainName.ToLower());
                    cmd.Parameters.AddWithValue("@SourceServer", domain.SourceServer ?? (object)DBNull.Value);
                    // Port 0 and null both become NULL. GetDomain and the list readers turn NULL
                    // back into 0, so 0 means "no port" on both sides.
                    cmd.Parameters.AddWithValue("@SourceServerPort", domain.SourceServerPort == 0 || domain.SourceServerPort == null ? (object)DBNull.Value : domain.SourceServerPort);
                    cmd.Parameters.AddWithValue("@SourceServerPortType", domain.SourceServerPortType ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetServer", domain.TargetServer ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@AdminId", domain.AdminId);
                    cmd.Parameters.AddWithValue("@TargetServerPort", domain.TargetServerPort == 0 || domain.TargetServerPort == null ? (object)DBNull.Value : domain.TargetServerPort);
                    cmd.Parameters.AddWithValue("@TargetServerPortType", domain.TargetServerPortType ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetExchangeUsername", domain.TargetExchangeUserName ?? (object)DBNull.Value);
                    // This password is encrypted whenever it is not null, so an empty string is
                    // still passed to Encrypt. The admin passwords below are instead stored as
                    // NULL when blank or whitespace.
                    cmd.Parameters.AddWithValue("@TargetExchangePassword", domain.TargetExchangePassword != null ? _securePassword.Encrypt(domain.TargetExchangePassword) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetExchangeOUPath", domain.TargetExchangeOuPath ?? (object)DBNull.Value);
                    // Is360 maps to the Is365 column as the text 'True' or 'False'. Every reader
                    // compares against the exact text 'True', so any other text reads back as
                    // false.
                    cmd.Parameters.AddWithValue("@Is365", domain.Is360 ? "True" : "False");
                    // A concurrency of 0 or null becomes NULL and reads back as 0.
                    cmd.Parameters.AddWithValue("@ConcurrentMailboxes", domain.ConcurrentMailboxes == 0 || domain.ConcurrentMailboxes == null ? (object)DBNull.Value : domain.ConcurrentMailboxes);
                    // A null size is stored as 30, matching the 30 that readers substitute for
                    // NULL. An explicit 0 is stored as 0 here, whereas UpdateState writes NULL for
                    // 0.
                    cmd.Parameters.AddWithValue("@ConcurrentMailboxSize", domain.ConcurrentMailboxSize == null ? 30 : domain.ConcurrentMailboxSize);
                    cmd.Parameters.AddWithValue("@TargetFolderPrefix", domain.TargetFolderPrefix ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@SourceEWS", domain.SourceEWSurl ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetEWS", domain.TargetEWSurl ?? (object)DBNull.Value);
                    // Readers convert this column back with Convert.ToInt32 and cast it to
                    // MigrationType, so it must hold a number for the row to load.
                    cmd.Parameters.AddWithValue("@MigrationType", domain.MigrationType);
                    // Blank or whitespace admin user names and passwords are stored as NULL.
                    // GetDomain turns them back into null and derives EnableSourceGlobalAdmin and
                    // EnableTargetGlobalAdmin from whether they are present.
                    cmd.Parameters.AddWithValue("@SourceAdminUsername", !string.IsNullOrWhiteSpace(domain.EWSSourceServerEmail) ? domain.EWSSourceServerEmail : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@SourceAdminPassword", !string.IsNullOrWhiteSpace(domain.EWSSourceServerPassword) ? _securePassword.Encrypt(domain.EWSSourceServerPassword) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetAdminUsername", !string.IsNullOrWhiteSpace(domain.EWSTargetServerEmail) ? domain.EWSTargetServerEmail : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetAdminPassword", !string.IsNullOrWhiteSpace(domain.EWSTargetServerPassword) ? _securePassword.Encrypt(domain.EWSTargetServerPassword) : (object)DBNull.Value);
                    // The auth type strings go into the columns IsSourceServerOAuth and
                    // IsTargetServerOAuth, and GetDomain reads them back as plain strings.
                    cmd.Parameters.AddWithValue("@SourceServerAuthType", domain.SourceServerAuthType ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@SourceServerOAuthSettings", !string.IsNullOrWhiteSpace(domain.SourceServerOAuthSettings) ? domain.SourceServerOAuthSettings : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetServerAuthType", domain.TargetServerAuthType ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetServerOAuthSettings", !string.IsNullOrWhiteSpace(domain.TargetServerOAuthSettings) ? domain.TargetServerOAuthSettings : (object)DBNull.Value);
                    // Only the INSERT statement references @DomainGuid.
                    cmd.Parameters.AddWithValue("@DomainGuid", domain.DomainGuid ?? (object)DBNull.Value);

                    // The connection opens only after every parameter is built. An exception from
                    // Encrypt or ToLower therefore reaches the catch before any database work
                    // starts.
                    con.Open();
                    using (cmd)
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The using block has already disposed the connection by the time this catch runs.
                // The Close is wrapped so that an error from it cannot replace the exception being
                // logged.
                try
                {
                    con.Close();
                }
                catch (Exception)
                {
                    // ignored
                }
                // No exception leaves AddUpdate: a failed save shows up only in the exception log.
                // Callers such as CompleteDomain carry on with their later steps either way.
                _exceptionBusinessLayer.AddExceptionLog("DALDomain", "AddUpdate", "Domain Name= "+ domain.DomainName, ex.ToString());
            }
        }

        /// <summary>
        /// نمایش اطلاعات یک دامین در دیتابیس
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public Domain GetDomain(Domain d)
        {
            // The connection is created outside the try so the catch can close it before logging.
            var con = new SQLiteConnection(_connectionString);
            try
            {
                using (con)
                {
                    string sql;
                    // The lookup key is chosen in priority order: a non-zero DomainId, then a
                    // non-empty DomainGuid, then DomainName lower-cased. For example, DomainId 0,
                    // DomainGuid null and DomainName "Example.COM" searches for "example.com".
                    // Each query counts the domain's tblMailboxes rows through a LEFT JOIN, giving
                    // 0 for a domain with no mailboxes.
                    if (d.DomainId != 0)
                        sql = "SELECT d.*, COUNT(m.MailboxId) as TotalMailboxCreated from (Select * FROM tblDomains WHERE DomainId = @DomainId AND IsDeleted = \'False\') as d LEFT JOIN tblMailboxes as m ON m.DomainId = d.DomainId";
                    else
                        if (!String.IsNullOrEmpty(d.DomainGuid)) //if we have a value for domainguid find it by the guid
                        sql = "Select d.*, COUNT(m.MailboxId) as TotalMailboxCreated FROM (Select * FROM tblDomains WHERE DomainGuid = @DomainGuid AND IsDeleted = 'False') as d LEFT JOIN tblMailboxes as m ON m.DomainId = d.DomainId";
                    else //if we don't find the domain by id or Guid then we try finding the domain by the domainname
                        sql = "Select d.*, COUNT(m.MailboxId) as TotalMailboxCreated FROM (Select * FROM tblDomains WHERE DomainName = @DomainName AND IsDeleted = 'False') as d LEFT JOIN tblMailboxes as m ON m.DomainId = d.DomainId";

                    var cmd = new SQLiteCommand(sql, con);
                    // Only the parameter for the chosen key is added. These branches must test the
                    // same conditions in the same order as the ones that built the SQL.
                    if (d.DomainId != 0)
                        cmd.Parameters.AddWithValue("@DomainId", d.DomainId);
                    else if (!String.IsNullOrEmpty(d.DomainGuid))
                        cmd.Parameters.AddWithValue("@DomainGuid", d.DomainGuid);
                    else
                        cmd.Parameters.AddWithValue("@DomainName", d.DomainName.ToLower());
                    con.Open();

                    using (cmd)
                    {


                        using (var dr = cmd.ExecuteReader())
                        {
                            // Because of the aggregate COUNT, the query returns one row even when
                            // no domain matches. The domain columns of that row are NULL, so
                            // Convert.ToInt32 on DomainId throws and the catch returns null.
                            dr.Read();

                            // These columns are read as text first so that NULL, which gives empty
                            // text, can map to defaults: ports and concurrency to 0,
                            // ConcurrentMailboxSize to 30 and the password to null.
                            var sourcePort = dr["SourceServerPort"].ToString();
                            var targetPort = dr["TargetServerPort"].ToString();
                            var exchangePass = dr["TargetExchangePassword"].ToString();
                            var concMailboxes = dr["ConcurrentMailboxes"].ToString();
                            var concMailboxSize = dr["ConcurrentMailboxSize"].ToString();

                            // Unlike the list readers, this fills the EWS, OAuth, admin
                            // credential, GUID and TotalMailboxCreated fields and decrypts every
                            // stored password. The OAuth settings and auth type fields come back
                            // as empty strings, not null, when their column is NULL.
                            var domain = new Domain
                            {
                                DomainId = Convert.ToInt32(dr["DomainId"]),
                                StateId = Convert.ToInt32(dr["StateId"]),
                                DomainName = dr["DomainName"].ToString(),
                                SourceServer = dr["SourceServer"].ToString(),
                                AdminId = Convert.ToInt32(dr["AdminId"]),
                                SourceServerPort = string.IsNullOrEmpty(sourcePort) ? 0 : Convert.ToInt32(sourcePort),
                                SourceServerPortType = dr["SourceServerPortType"].ToString(),
                                TargetServer = dr["TargetServer"].ToString(),
                                TargetServerPort = string.IsNullOrEmpty(targetPort) ? 0 : Convert.ToInt32(targetPort),
                                TargetServerPortType = dr["TargetServerPortType"].ToString(),
                                TargetExchangeUserName = dr["TargetExchangeUsername"].ToString(),
                                TargetExchangePassword = string.IsNullOrEmpty(exchangePass) ? null : _securePassword.Decrypt(dr["TargetExchangePassword"].ToString()),
                                TargetExchangeOuPath = dr["TargetExchangeOUPath"].ToString(),
                                Is360 = dr["Is365"].ToString() == "True",
                                ConcurrentMailboxes = string.IsNullOrEmpty(concMailboxes) ? 0 : Convert.ToInt32(concMailboxes),
                                TargetFolderPrefix = string.IsNullOrEmpty(dr["TargetFolderPrefix"].ToString()) ? null : dr["TargetFolderPrefix"].ToString(),
                                SourceEWSurl = string.IsNullOrEmpty(dr["SourceEWS"].ToString()) ? null : dr["SourceEWS"].ToString(),
                                TargetEWSurl = string.IsNullOrEmpty(dr["TargetEWS"].ToString()) ? null : dr["TargetEWS"].ToString(),
                                ConcurrentMailboxSize = string.IsNullOrEmpty(concMailboxSize) ? 30 : Convert.ToInt32(concMailboxSize),
                                MigrationType = (MigrationType) Convert.ToInt32(dr["MigrationType"]),
                                TotalMailboxCreated = Convert.ToInt32(dr["TotalMailboxCreated"]),
                                EWSSourceServerPassword = String.IsNullOrWhiteSpace(dr["SourceServerAdminPassword"].ToString()) ? null : _securePassword.Decrypt(dr["SourceServerAdminPassword"].ToString()),
                                EWSSourceServerEmail = String.IsNullOrWhiteSpace(dr["SourceServerAdminUsername"].ToString()) ? null : dr["SourceServerAdminUsername"].ToString(),
                                EWSTargetServerPassword = String.IsNullOrWhiteSpace(dr["TargetServerAdminPassword"].ToString()) ? null : _securePassword.Decrypt(dr["TargetServerAdminPassword"].ToString()),
                                EWSTargetServerEmail = String.IsNullOrWhiteSpace(dr["TargetServerAdminUsername"].ToString()) ? null : dr["TargetServerAdminUsername"].ToString(),
                                SourceServerAuthType = dr["IsSourceServerOAuth"].ToString(),
                                SourceServerOAuthSettings = dr["SourceServerOAuthSettings"].ToString(),
                                TargetServerAuthType = dr["IsTargetServerOAuth"].ToString(),
                                TargetServerOAuthSettings = dr["TargetServerOAuthSettings"].ToString(),
                                DomainGuid = dr["DomainGuid"].ToString()
                            };

                            // Global admin mode counts as enabled when either the user name or the
                            // password is present; both are not required.
                            domain.EnableSourceGlobalAdmin = !String.IsNullOrWhiteSpace(domain.EWSSourceServerEmail) ||
                                                             !String.IsNullOrWhiteSpace(domain.EWSSourceServerPassword);
                            domain.EnableTargetGlobalAdmin = !String.IsNullOrWhiteSpace(domain.EWSTargetServerEmail) ||
                                                             !String.IsNullOrWhiteSpace(domain.EWSTargetServerPassword);

                            return domain;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    con.Close();
                }
                catch (Exception)
                {
                    // ignored
                }
                _exceptionBusinessLayer.AddExceptionLog("DALDomain", "GetDomain", "Domain Name= " + d.DomainName, ex.ToString());
                // Returns null for a missing domain as well as for any read error. Callers that
                // dereference the result, such as DeleteDomain, will then throw.
                return null;
            }
        }


        /// <summary>
        /// Lists non-deleted domains for one admin, or for all admins when adminId is 0. Only a
        /// subset of fields is filled: the EWS, OAuth, GUID, folder prefix and admin credential
        /// fields keep their Domain defaults.
        /// </summary>
        public IEnumerable<Domain> ListDomain(int adminId)
        {
            var con = new SQLiteConnection(_connectionString);
            try
            {
                var li = new List<Domain>();
                using (con)
                {
                    // The (1 = 1) term lets further conditions be appended, each starting with "
                    // And".
                    var sql = "Select * From tblDomains where(1 = 1) And(IsDeleted = @IsDeleted)";

                    if (adminId != 0)
                        sql += " And (AdminId = @AdminId)";


                    var cmd = new SQLiteCommand(sql, con);

                    // The SQL never references @StateId or @NotStateId. @AdminId is referenced
                    // only when adminId is non-zero.
                    cmd.Parameters.AddWithValue("@StateId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@NotStateId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@AdminId", adminId);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");

                    con.Open();
                    using (cmd)
                    {
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                var sourcePort = dr["SourceServerPort"].ToString();
                                var targetPort = dr["TargetServerPort"].ToString();
                                var concMailboxes = dr["ConcurrentMailboxes"].ToString();
                                var concMailboxSize = dr["ConcurrentMailboxSize"].ToString();

                                var domain = new Domain
                                {
                                    DomainId = Convert.ToInt32(dr["DomainId"]),
                                    StateId = Convert.ToInt32(dr["StateId"]),
                                    DomainName = dr["DomainName"].ToString(),
                                    SourceServer = dr["SourceServer"].ToString(),
                                    AdminId = Convert.ToInt32(dr["AdminId"]),
                                    SourceServerPort = string.IsNullOrEmpty(sourcePort) ? 0 : Convert.ToInt32(sourcePort),
                                    SourceServerPortType = dr["SourceServerPortType"].ToString(),
                                    TargetServer = dr["TargetServer"].ToString(),
                                    TargetServerPort = string.IsNullOrEmpty(targetPort) ? 0 : Convert.ToInt32(targetPort),
                                    TargetServerPortType = dr["TargetServerPortType"].ToString(),
                                    TargetExchangeOuPath = dr["TargetExchangeOUPath"].ToString(),
                                    TargetExchangeUserName = dr["TargetExchangeUsername"].ToString(),
                                    TargetExchangePassword = dr["TargetExchangePassword"].ToString(),
                                    Is360 = dr["Is365"].ToString() == "True",
                                    MigrationType = (MigrationType) Convert.ToInt32(dr["MigrationType"]),
                                    ConcurrentMailboxes = string.IsNullOrEmpty(concMailboxes) ? 0 : Convert.ToInt32(concMailboxes),
                                    ConcurrentMailboxSize = string.IsNullOrEmpty(concMailboxSize) ? 30 : Convert.ToInt32(concMailboxSize),
                                };

                                li.Add(domain);

                            }

                            return li;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    con.Close();
                }
                catch (Exception)
                {
                    // ignored
                }
                _exceptionBusinessLayer.AddExceptionLog("DALDomain", "ListDomain", "Admin ID= " + adminId, ex.ToString());
                // Any read error yields an empty list, which callers cannot tell apart from an
                // admin who has no domains.
                var li = new List<Domain>();
                return li;


            }
        }

        /// <summary>
        /// برای اسکجولر
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Domain> ListDomainForUpdate()
        {
            // There is no try/catch here, so a database or decryption error reaches the caller.
            // The other readers in this class log such errors and return empty results instead.
            var con = new SQLiteConnection(_connectionString);
            var li = new List<Domain>();
            using (con)
            {
                var sql =
                    "SELECT * FROM tblDomains WHERE StateId != @NotStateId AND(IsDeleted = @IsDeleted)";

                var cmd = new SQLiteCommand(sql, con);

                cmd.Parameters.AddWithValue("@AdminId", DBNull.Value);
                cmd.Parameters.AddWithValue("@StateId", DBNull.Value);
                // In SQLite, NULL != 9 does not evaluate to true, so rows with a NULL StateId are
                // left out as well.
                cmd.Parameters.AddWithValue("@NotStateId", 9);
                cmd.Parameters.AddWithValue("@IsDeleted", "False");

                con.Open();

                using (cmd)
                {


                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            var concMailboxSize = dr["ConcurrentMailboxSize"].ToString();

                            var sourcePort = dr["SourceServerPort"].ToString();
                            var targetPort = dr["TargetServerPort"].ToString();
                            var exchangePass = dr["TargetExchangePassword"].ToString();
                            var concMailboxes = dr["ConcurrentMailboxes"].ToString();

                            // SchedulerUpdate later passes this object whole to UpdateState, and
                            // every column UpdateState writes back is filled here. The password is
                            // decrypted here and encrypted again there.
                            var domain = new Domain
                            {
                                DomainId = Convert.ToInt32(dr["DomainId"]),
                                StateId = Convert.ToInt32(dr["StateId"]),
                                DomainName = dr["DomainName"].ToString(),
                                SourceServer = dr["SourceServer"].ToString(),
                                AdminId = Convert.ToInt32(dr["AdminId"]),
                                SourceServerPort = string.IsNullOrEmpty(sourcePort) ? 0 : Convert.ToInt32(sourcePort),
                                SourceServerPortType = dr["SourceServerPortType"].ToString(),
                                TargetServer = dr["TargetServer"].ToString(),
                                TargetServerPort = string.IsNullOrEmpty(targetPort) ? 0 : Convert.ToInt32(targetPort),
                                TargetServerPortType = dr["TargetServerPortType"].ToString(),
                                TargetExchangeUserName = dr["TargetExchangeUsername"].ToString(),
                                TargetExchangePassword = string.IsNullOrEmpty(exchangePass) ? null : _securePassword.Decrypt(dr["TargetExchangePassword"].ToString()),
                                TargetExchangeOuPath = dr["TargetExchangeOUPath"].ToString(),
                                Is360 = dr["Is365"].ToString() == "True",
                                ConcurrentMailboxes = string.IsNullOrEmpty(concMailboxes) ? 0 : Convert.ToInt32(concMailboxes),
                                ConcurrentMailboxSize = string.IsNullOrEmpty(concMailboxSize) ? 30 : Convert.ToInt32(concMailboxSize),
                                MigrationType = (MigrationType) Convert.ToInt32(dr["MigrationType"])
                            };

                            li.Add(domain);
                        }
                        return li;
                    }
                }
            }
        }

        /// <summary>
        /// فقط ادمین استیت را تغییر میدهد
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="stateid"></param>
        public void UpdateState(Domain domain, int stateid)
        {
            // There is no try/catch here, so a failure propagates and ends SchedulerUpdate's loop
            // before the remaining domains are processed.
            var con = new SQLiteConnection(_connectionString);
            using (con)
            {
                string sql =
                    "UPDATE tblDomains set StateId = @StateId, DomainName = @DomainName, SourceServer = @SourceServer, SourceServerPort = @SourceServerPort, SourceServerPortType = @SourceServerPortType, TargetServer = @TargetServer, AdminId = @AdminId, TargetServerPort = @TargetServerPort, TargetServerPortType = @TargetServerPortType, TargetExchangeUsername = @TargetExchangeUsername, TargetExchangePassword = @TargetExchangePassword, TargetExchangeOUPath = @TargetExchangeOUPath, Is365 = @Is365, ConcurrentMailboxes = @ConcurrentMailboxes, ConcurrentMailboxSize = @ConcurrentMailboxSize WHERE DomainId = @DomainId";



                var cmd = new SQLiteCommand(sql, con);

                cmd.Parameters.AddWithValue("@DomainId", domain.DomainId);
                cmd.Parameters.AddWithValue("@StateId", stateid);
                // DomainName is lower-cased again and rewritten. A null name throws before the
                // connection opens.
                cmd.Parameters.AddWithValue("@DomainName", domain.DomainName.ToLower());
                cmd.Parameters.AddWithValue("@SourceServer", domain.SourceServer ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@SourceServerPort", domain.SourceServerPort == 0 || domain.SourceServerPort == null ? (object)DBNull.Value : domain.SourceServerPort);
                cmd.Parameters.AddWithValue("@SourceServerPortType", domain.SourceServerPortType ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TargetServer", domain.TargetServer ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@AdminId", domain.AdminId);
                cmd.Parameters.AddWithValue("@TargetServerPort", domain.TargetServerPort == 0 || domain.TargetServerPort == null ? (object)DBNull.Value : domain.TargetServerPort);
                cmd.Parameters.AddWithValue("@TargetServerPortType", domain.TargetServerPortType ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TargetExchangeUsername", domain.TargetExchangeUserName ?? (object)DBNull.Value);
                // The password must arrive decrypted, as ListDomainForUpdate supplies it, because
                // it is encrypted again here. A null password clears the column to NULL.
                cmd.Parameters.AddWithValue("@TargetExchangePassword", domain.TargetExchangePassword != null ? _securePassword.Encrypt(domain.TargetExchangePassword) : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TargetExchangeOUPath", domain.TargetExchangeOuPath ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Is365", domain.Is360 ? "True" : "False");
                cmd.Parameters.AddWithValue("@ConcurrentMailboxes", domain.ConcurrentMailboxes == 0 || domain.ConcurrentMailboxes == null ? (object)DBNull.Value : domain.ConcurrentMailboxes);
                // Here 0 or null becomes NULL, which every reader reports as 30.
                cmd.Parameters.AddWithValue("@ConcurrentMailboxSize", domain.ConcurrentMailboxSize == 0 || domain.ConcurrentMailboxSize == null ? (object)DBNull.Value : domain.ConcurrentMailboxSize);
                con.Open();
                using (cmd)
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// نمایش دامین ها
        /// </summary>
        /// <param name="adminId"></param>
        /// <param name="domainName"></param>
        /// <param name="stateId"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public IEnumerable<Domain> ListDomainByPage(int adminId, string domainName, int stateId, int page, int pageSize)
        {
            var con = new SQLiteConnection(_connectionString);
            try
            {
                // Rows are numbered from 1 in name order and kept when start < number < end. For
                // page 2 with pageSize 10, start = 10 and end = 21, so rows 11 to 20 are returned.
                // A page of 0 or less returns nothing, since numbering starts at 1.
                var start = (page - 1) * pageSize;
                var end = (page * pageSize) + 1;

                var sql = " Select *";
                const string from = " From tblDomains ";
                sql += from;

                var where = " where (1=1) And (IsDeleted = @IsDeleted) ";

                // The name filter matches substrings, because the parameter wraps domainName in %
                // signs: "exa" matches "example.com". % or _ typed in domainName also act as
                // wildcards.
                if (!String.IsNullOrEmpty(domainName)) where += " And (DomainName LIKE @DomainName) ";

                // A stateId of 0 or an adminId of 0 means no filter on that column.
                if (stateId != 0) where += " And (StateId = @StateId) ";

                if (adminId != 0) where += " And (AdminId = @AdminId) ";

                sql = sql + where + " ORDER BY tblDomains.DomainName ASC";

                var li = new List<Domain>();
                using (con)
                {
                    var cmd = new SQLiteCommand(sql, con);
                    cmd.Parameters.AddWithValue("@AdminId", adminId == 0 ? DBNull.Value : (object)adminId);
                    cmd.Parameters.AddWithValue("@DomainName", !String.IsNullOrEmpty(domainName) ? "%" + domainName + "%" : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@StateId", stateId == 0 ? DBNull.Value : (object)stateId);
                    // The SQL does not use @CurrentPage or @PageSize; paging is done in memory
                    // below.
                    cmd.Parameters.AddWithValue("@CurrentPage", page);
                    cmd.Parameters.AddWithValue("@PageSize", pageSize);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");
                    con.Open();
                    using (cmd)
                    {
                        using (var dr = cmd.ExecuteReader())
                        {
                            var count = 1;
                            // Every matching row is read and its password decrypted, including
                            // rows outside the requested page, because the page check runs only
                            // after the object is built.
                            while (dr.Read())
                            {
                                var concMailboxSize = dr["ConcurrentMailboxSize"].ToString();
                                var sourcePort = dr["SourceServerPort"].ToString();
                                var targetPort = dr["TargetServerPort"].ToString();
                                var exchangePass = dr["TargetExchangePassword"].ToString();
                                var concMailboxes = dr["ConcurrentMailboxes"].ToString();

                                var domain = new Domain
                                {
                                    RecordNumber = count,
                                    DomainId = Convert.ToInt32(dr["DomainId"]),
                                    StateId = Convert.ToInt32(dr["StateId"]),
                                    DomainName = dr["DomainName"].ToString(),
                                    SourceServer = dr["SourceServer"].ToString(),
                                    AdminId = Convert.ToInt32(dr["AdminId"]),
                                    SourceServerPort = string.IsNullOrEmpty(sourcePort) ? 0 : Convert.ToInt32(sourcePort),
                                    SourceServerPortType = dr["SourceServerPortType"].ToString(),
                                    TargetServer = dr["TargetServer"].ToString(),
                                    TargetServerPort = string.IsNullOrEmpty(targetPort) ? 0 : Convert.ToInt32(targetPort),
                                    TargetServerPortType = dr["TargetServerPortType"].ToString(),
                                    TargetExchangeOuPath = dr["TargetExchangeOUPath"].ToString(),
                                    TargetExchangeUserName = dr["TargetExchangeUsername"].ToString(),
                                    TargetExchangePassword = string.IsNullOrEmpty(exchangePass) ? null : _securePassword.Decrypt(dr["TargetExchangePassword"].ToString()),
                                    Is360 = dr["Is365"].ToString() == "True",
                                    ConcurrentMailboxes = string.IsNullOrEmpty(concMailboxes) ? 0 : Convert.ToInt32(concMailboxes),
                                    ConcurrentMailboxSize = String.IsNullOrEmpty(concMailboxSize) ? 30 : Convert.ToInt32(concMailboxSize),
                                    MigrationType = (MigrationType) Convert.ToInt32(dr["MigrationType"])
                                };

                                if (domain.RecordNumber > start && domain.RecordNumber < end)
                                    li.Add(domain);
                                count++;
                            }
                        }
                    }
                    return li;
                }
            }
            catch (Exception ex)
            {
                // On any error this method logs through a new ExceptionBusinessLayer and returns
                // an empty list.
                var l = new ExceptionBusinessLayer();
                l.AddExceptionLog("DALDomain", "ListDomainbypage", "Admin ID= " + adminId, ex.ToString());
                var li = new List<Domain>();
                return li;
            }
        }

        /// <summary>
        /// تعداد دامین ها
        /// </summary>
        /// <param name="adminId"></param>
        /// <param name="domainName"></param>
        /// <param name="stateId"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public int CountDomains(int adminId, string domainName, int stateId, int page, int pageSize)
        {
            var domainCount = 0;
            var con = new SQLiteConnection(_connectionString);
            try
            {
                var start = (page - 1) * pageSize;
                var end = (page * pageSize) + 1;

                var sql = " Select Count(*)";
                const string from = " From tblDomains ";
                sql += from;

                // These filters must stay identical to ListDomainByPage's, or the count will not
                // match the pages that are listed.
                var where = " where (1=1) And (IsDeleted = @IsDeleted) ";

                if (!String.IsNullOrEmpty(domainName)) where += " And (DomainName LIKE @DomainName) ";
                if (stateId != 0) where += " And (StateId = @StateId) ";
                if (adminId != 0) where += " And (AdminId = @AdminId) ";
                sql = sql + where + " ORDER BY tblDomains.DomainName ASC";

                using (con)
                {
                    var cmd = new SQLiteCommand(sql, con);

                    cmd.Parameters.AddWithValue("@AdminId", adminId == 0 ? DBNull.Value : (object)adminId);
                    cmd.Parameters.AddWithValue("@DomainName", !String.IsNullOrEmpty(domainName) ? "%" + domainName + "%" : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@StateId", stateId == 0 ? DBNull.Value : (object)stateId);
                    cmd.Parameters.AddWithValue("@CurrentPage", page);
                    cmd.Parameters.AddWithValue("@PageSize", pageSize);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");

                    con.Open();

                    using (cmd)
                    {
                        domainCount = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    return domainCount;
                }
            }
            catch (Exception)
            {
                // Errors are not logged here and come back as a count of 0.
                return 0;
            }
        }

        /// <summary>
        /// Gets Mailbox stats from database based on the provided date and DomainID
        /// </summary>
        /// <param name="domainId"></param>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public MailboxStats GetDomainStats(int domainId, DateTime ? dateTime)
        {
            var stats = new MailboxStats();
            var con =
                new SQLiteConnection(_connectionString);

            double transferredSizeSum = 0;

            int transferredEmailsSum = 0;
            var sql = "";
            // With a date, only the stats rows for that single day are summed. Without one, every
            // stats row of the domain is summed.
            if (dateTime.HasValue)
            {
                sql = "Select * from tblMailboxStats where DomainID = @DomainID and StatsDate = @StatsDate";
            }
            else
                sql = "Select * from tblMailboxStats where DomainID = @DomainID";


            using (con)
            {
                var cmd = new SQLiteCommand(sql, con);
                var mailboxes = new List<Mailbox>();


                // A domainId of 0 binds NULL. DomainID = NULL matches no row, so the sums stay 0.
                cmd.Parameters.AddWithValue("@DomainID", domainId == 0 ? DBNull.Value : (object)domainId);
                if (dateTime.HasValue)
                {
                    // The date is bound as ToShortDateString text, whose format follows the
                    // current culture. A row matches only if its StatsDate is stored in that same
                    // text form.
                    cmd.Parameters.AddWithValue("@StatsDate", Convert.ToDateTime(dateTime).ToShortDateString());
                }
                
                // The connection opens outside the try, so a connection failure throws instead of
                // returning null.
                con.Open();

                SQLiteDataReader dr;
                try
                {
                    dr = cmd.ExecuteReader();
                    using (dr)
                    {
                        while (dr.Read())
                        {

                            // TransferredSize is summed as a double and TransferredEmails as an
                            // int. A NULL in either column makes Convert throw, and the method
                            // then returns null.
                            transferredSizeSum = transferredSizeSum + Convert.ToDouble(dr["TransferredSize"]);
                            transferredEmailsSum = transferredEmailsSum + Convert.ToInt32(dr["TransferredEmails"]);
                        }


                        stats.DomainId = domainId;
                        // A null dateTime becomes DateTime.MinValue, since Convert.ToDateTime of a
                        // boxed null returns that value.
                        stats.StatsDate = Convert.ToDateTime(dateTime);
                        stats.TransferredSize = transferredSizeSum;
                        stats.TransferredEmails = transferredEmailsSum;

                    }
                }
                catch (Exception)
                {
                    // Read errors return null rather than a zeroed MailboxStats, so callers must
                    // check for null.
                    return null;
                }
            }

            return stats;
        }

        /// <summary>
        /// نمایش فهرست دامین ها
        /// </summary>
        /// <param name="adminId"></param>
        /// <param name="domainName"></param>
        /// <param name="stateId"></param>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public IEnumerable<DomainView> ListDomains(int adminId, string domainName, int stateId, int page, int pageSize)
        {
            try
            {
                // Builds on ListDomainByPage, so the views follow the same filters, name ordering
                // and page window.
                var domains = ListDomainByPage(adminId, domainName, stateId, page, pageSize);

                var li = new List<DomainView>();
                foreach (var domain in domains)
                {
                    var mailbox = new Mailbox {DomainId = domain.DomainId};

                    var mailboxBusinessLayer = new MailboxBusinessLayer();

                    // Each domain costs two further lookups, one for its mailboxes and one for its
                    // state, each through a new business layer instance.
                    var mailboxes = mailboxBusinessLayer.ListMailbox(mailbox);

                    var stateBusinessLayer = new StateBusinessLayer();

                    var state = stateBusinessLayer.GetState(domain.StateId);

                    // MigratedMailbox counts mailboxes in state 3 or 4. For example, mailbox
                    // states 1, 3, 4 and 4 give TotalMailbox 4 and MigratedMailbox 3.
                    var domainView = new DomainView
                    {
                        DomainId = domain.DomainId,
                        DomainName = domain.DomainName,
                        DomainState = state.StateName,

                        TotalMailbox = mailboxes.Count(),
                        MigratedMailbox =  mailboxes.Count(n => n.StateId == 3 || n.StateId == 4)
                    };

                    // get migrated mailbox size
                    var sizeTransferred = 0.0;
                    // MigratedSize sums TransferredSize over all the domain's mailboxes, not only
                    // the migrated ones.
                    foreach (var x in mailboxes)
                    {
                        sizeTransferred = sizeTransferred + x.TransferredSize;
                    }

                    domainView.MigratedSize = sizeTransferred;

                    li.Add(domainView);
                }
                return li;
            }
            catch (Exception ex)
            {
                // An exception for any single domain discards the views built so far and returns
                // an empty list.
                _exceptionBusinessLayer.AddExceptionLog("DomainBusinessLayer", "ListDomains", "Admin ID=" + adminId, ex.ToString());
                var li = new List<DomainView>();
                return li;
            }
        }

        public string VerifyServer(string server, int port, string porttype, int domainId)
        {
            // porttype must be the exact text "True" for SSL. Any other value, including null,
            // gives a plain connection.
            var isSsl = porttype == "True";

            try
            {
                if (isSsl)
                {
                    // These two assignments change process-wide ServicePointManager settings. They
                    // stay in force for every later connection that goes through
                    // ServicePointManager in this process, not only for this check.
                    ServicePointManager.ServerCertificateValidationCallback =
                    RemoteServerCertificateValidationCallback;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Constructing ImapClient connects to the server, so reaching the return means
                    // the connection succeeded.
                    using (var sslClient = new ImapClient(server, port, isSsl))
                    {
                        return "Verified";
                    }
                }
                else
                {
                    // The plain branch does not touch ServicePointManager; the result depends only
                    // on whether ImapClient can connect.
                    using (var imapClient = new ImapClient(server, port, isSsl))
                    {
                        return "Verified";
                    }
                }
            }
            catch (ArgumentNullException)
            {
                // Every failure is looked up again by domainId for the log entry; a domain that
                // cannot be loaded is logged without its name.
                var errorMessage = _messagesBusinessLayer.GetErrorMessage("Domain-ArgumentNullException");
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", GetDomain(new Domain { DomainId = domainId })?.DomainName, $"Source/Target server configurations of \"{server}\" cannot be verified.");
                // The message template is looked up by key and receives the server name as {0}.
                return string.Format(errorMessage, server);
            }
            catch (BadServerResponseException)
            {
                // A rejected server response gets its own message key, so the user sees a
                // different text than for I/O errors.
                var errorMessage = _messagesBusinessLayer.GetErrorMessage("Domain-BadServerResponseException");
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", GetDomain(new Domain { DomainId = domainId })?.DomainName, $"Source/Target server configurations of \"{server}\" cannot be verified.");
                return string.Format(errorMessage, server);
            }
            catch (IOException)
            {
                // I/O failures while connecting have a separate message key of their own.
                var errorMessage = _messagesBusinessLayer.GetErrorMessage("Domain-IOException");
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", GetDomain(new Domain { DomainId = domainId })?.DomainName, $"Source/Target server configurations of \"{server}\" cannot be verified.");
                return string.Format(errorMessage, server);
            }
            catch (Exception)
            {
                // This general catch must stay last, because C# rejects a general catch placed
                // before more specific ones. It returns the generic Domain-Exception message.
                var errorMessage = _messagesBusinessLayer.GetErrorMessage("Domain-Exception");
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", GetDomain(new Domain { DomainId = domainId })?.DomainName, $"Source/Target server configurations of \"{server}\" cannot be verified.");
                return string.Format(errorMessage, server);
            }
        }

        /// <summary>
        /// EWS Verification
        /// </summary>
        /// <param name="domainId"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="ewsUrl"></param>
        /// <returns></returns>
        public StatusModel VerifyServerEWS(int domainId, string username, string password, string ewsUrl)
        {
            var status = new StatusModel();
            try
            {
                var ews = new EWS();
                // Success means only that GetExchangeService returned a service object; any
                // contact with the server happens inside that call.
                var serviceSource = ews.GetExchangeService(new ExchangeServiceModel { MailboxAddress = username, MailboxPassword = password, EWSUrl = ewsUrl });
                if (serviceSource!=null)
                {
                    status.IsSuccess = true;
                    status.ErrorReason = "Verified";
                    return status;
                }

                // If the service is null, the status is returned without IsSuccess or ErrorReason
                // being set by this method.
                return status;
            }
            catch (Exception e)
            {
                // On an exception, the reason returned to the caller is the raw exception message.
                status.ErrorReason = e.Message;
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", GetDomain(new Domain { DomainId = domainId })?.DomainName, $"Source/Target server configurations of cannot be verified.");
                return status;
            }
        }

        /// <summary>
        /// Accepts a certificate only when the platform reports no SSL policy errors. Untrusted,
        /// expired or name-mismatched certificates therefore make the connection fail.
        /// </summary>
        private bool RemoteServerCertificateValidationCallback(
            object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public string VerifyExchangeCredentials(string exchangeServer, string userName, string password, int domainId)
        {
            Runspace myRunSpace = null;
            try
            {
                // Copies the password into a SecureString one character at a time, because
                // PSCredential takes a SecureString. A null password throws here and ends in the
                // catch.
                var securePassword = new SecureString();
                foreach (var c in password)
                {
                    securePassword.AppendChar(c);
                }

                // The remote PowerShell endpoint is always reached over HTTPS, at the fixed
                // /PowerShell path on exchangeServer.
                var microsoftExchangeUri = "https://" + exchangeServer + "/PowerShell";
                // The connection below uses Basic authentication, with revocation checking of the
                // server certificate turned off.
                var credentials = new PSCredential(userName, securePassword);

                //Create the connection info object
                var connectionInfo = new WSManConnectionInfo(new Uri(microsoftExchangeUri),
                    "http://schemas.microsoft.com/powershell/Microsoft.Exchange", credentials)
                {
                    // Specify basic authentication, e.g. username/password
                    AuthenticationMechanism = AuthenticationMechanism.Basic,

                    SkipRevocationCheck = true
                };

                //Create and open the runspace
                myRunSpace = RunspaceFactory.CreateRunspace(connectionInfo);
                // An exception from Open or Invoke disposes the runspace in the catch.
                myRunSpace.Open();

                // Get-GlobalAddressList acts as a probe. The credentials count as verified only if
                // it returns at least one result, so an account that logs in but sees no address
                // list still fails.
                var tempCommand = new Command("Get-GlobalAddressList");
                //Create the pipeline object and add the command
                var myPipeLine = myRunSpace.CreatePipeline();
                myPipeLine.Commands.Add(tempCommand);

                //Execute the command and store the result
                var myCommandResults = myPipeLine.Invoke();
                var errors = myPipeLine.Error;

                // On the success path the runspace is disposed before the results are examined; on
                // failure the catch disposes it.
                myRunSpace.Dispose();

                if (myCommandResults != null && myCommandResults.Count > 0)
                {
                    return "Verified";
                }
                // The failure log looks the domain up through DomainBusinessLayer rather than
                // through this class's GetDomain.
                var errorMessage = _messagesBusinessLayer.GetErrorMessage("Exchange-VerifyExchangeCredentials");
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", new DomainBusinessLayer().GetDomain(domainId)?.DomainName, $"Source/Target server configurations of \"{exchangeServer}\" cannot be verified.");
                return errorMessage;
            }
            catch (Exception ex)
            {
                myRunSpace?.Dispose();
                Migrator3.BusinessLayer.ExceptionBusinessLayer _exceptionBusinessLayer = new Migrator3.BusinessLayer.ExceptionBusinessLayer();
                // The exception is logged with the server name as context before the user-facing
                // error entry is written.
                _exceptionBusinessLayer.AddExceptionLog("DomainBusinessLayer", "VerifyExchangeCredentials", exchangeServer, ex.ToString());
                var errorMessage = _messagesBusinessLayer.GetErrorMessage("Exchange-VerifyExchangeCredentials");
                //Insert a log record
                _errorLogBusinessLayer.AddErrorLog("Verification Error", "No mailbox", new DomainBusinessLayer().GetDomain(domainId)?.DomainName, $"Source/Target server configurations of \"{exchangeServer}\" cannot be verified.");
                return errorMessage;
            }
        }

        /// <summary>
        /// حذف دامین
        /// </summary>
        /// <param name="domainId"></param>
        /// <returns></returns>
        public bool DeleteDomain(int domainId)
        {
            try
            {
                // The domain must be loaded before the soft delete. Afterwards GetDomain filters
                // out rows whose IsDeleted is 'True' and would return null.
                var domain = GetDomain(new Domain { DomainId = domainId });
                // These steps run without a transaction. If any step after the soft delete throws,
                // the method returns false even though the row stays marked as deleted.
                if (DeleteDomainFromDb(domainId))
                {
                    var mailboxBusinessLayer = new MailboxBusinessLayer();
                    // The domain's mailboxes are removed first, then its admin user if AdminId is
                    // set, then its permissions.
                    mailboxBusinessLayer.DeleteMailbox(domainId, 0);

                    // An AdminId of 0 means there is no admin user to delete.
                    if (domain.AdminId != 0)
                    {
                        var userBusinessLayer = new UserBusinessLayer();
                        userBusinessLayer.DeleteUser(domain.AdminId);
                    }

                    var dalDomainPermissions = new DALDomainPermissions();
                    dalDomainPermissions.DomainPermission_Delete(domainId, 0);

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("DomainBusinessLayer", "DeleteDomain", "Domain Id =" + domainId, ex.ToString());
                return false;
            }
        }

        private bool DeleteDomainFromDb(int domainId)
        {
            var con = new SQLiteConnection(_connectionString);
            try
            {
                using (con)
                {
                    // This is a soft delete: the row stays in tblDomains with IsDeleted set to the
                    // text 'True', which every reader here filters out.
                    var sql = "UPDATE tblDomains SET IsDeleted = @IsDeleted WHERE DomainId = @DomainId";
                    var cmd = new SQLiteCommand(sql, con);

                    cmd.Parameters.AddWithValue("@DomainId", domainId);
                    cmd.Parameters.AddWithValue("@IsDeleted", "True");

                    con.Open();

                    using (cmd)
                    {
                        var rowsAffected = cmd.ExecuteNonQuery();
                        // Returns true whenever a row with this id exists, even one already marked
                        // deleted. An unknown id affects 0 rows and returns false.
                        if (rowsAffected > 0)
                        {
                            con.Close();
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    con.Close();
                }
                catch (Exception)
                {
                    // ignored
                }
                var l = new ExceptionBusinessLayer();
                l.AddExceptionLog("DALDomain", "DeleteDomain", "Domain ID= " + domainId, ex.ToString());
                return false;
            }
        }

        public void SchedulerUpdate()
        {
            // ListDomainForUpdate has closed its connection by the time it returns, so each
            // UpdateState call below opens its own.
            var domains = ListDomainForUpdate().ToList();
            foreach (var domain in domains)
            {
                var mailboxBusinessLayer = new MailboxBusinessLayer();
                // The domain's new state follows from the mailbox states counted here, which are
                // 1, 2 and 3. A mailbox in any other state counts toward the total only.
                var mailboxes = mailboxBusinessLayer.ListMailboxesForUpdate(domain).ToList();
                if (mailboxes.Count == 0)
                {
                    // A domain with no mailboxes to update goes back to state 5.
                    UpdateState(domain, 5);
                }
                else
                {
                    var notmigrateMailboxcount = 0;
                    var migratingMailboxcount = 0;
                    var migrateMailboxcount = 0;
                    foreach (var currentMailbox in mailboxes)
                    {
                        switch (currentMailbox.StateId)
                        {
                            case 1:
                                notmigrateMailboxcount = notmigrateMailboxcount + 1;
                                break;
                            case 2:
                                migratingMailboxcount = migratingMailboxcount + 1;
                                break;
                            case 3:
                                migrateMailboxcount = migrateMailboxcount + 1;
                                break;
                        }
                    }
                    // When all mailboxes are in state 1 the domain gets state 5; every other mix,
                    // including all in state 3, gives state 7. For example, states 1, 1 and 4 put
                    // 2 of 3 mailboxes in state 1, so the domain gets state 7.
                    if (notmigrateMailboxcount == mailboxes.Count)
                    {
                        UpdateState(domain, 5);
                    }
                    else if (migrateMailboxcount == mailboxes.Count)
                    {
                        UpdateState(domain, 7);
                    }
                    else
                    {
                        UpdateState(domain, 7);
                    }
                }
            }
        }
        public void CompleteDomain(int domainId)
        {
            try
            {
                // If the domain cannot be loaded, domain.StateId throws and the catch only logs
                // it.
                var domain = GetDomain(new Domain { DomainId = domainId });
                // State 9 removes the domain from ListDomainForUpdate, so SchedulerUpdate no
                // longer changes it.
                domain.StateId = 9;
                // AddUpdate rewrites every column from the loaded object. Passwords decrypted by
                // GetDomain are encrypted again, port 0 becomes NULL and empty OAuth settings
                // become NULL.
                AddUpdate(domain);

                var mailboxBusinessLayer = new MailboxBusinessLayer();

                var mail = new Mailbox { DomainId = domain.DomainId };
                var mailboxes = mailboxBusinessLayer.ListMailbox(mail);
                // Every mailbox of the domain is set to state 4 and saved one at a time. A failure
                // part way through leaves the earlier mailboxes already updated.
                foreach (var mailbox in mailboxes)
                {
                    mailbox.StateId = 4;
                    mailboxBusinessLayer.AddUpdate(mailbox);
                }
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("DomainBusinessLayer", "AddAuditlog", "Domain Id=" + domainId, ex.ToString());
            }
        }

        public bool AddScheduler(Domain domain)
        {
            try
            {
                // The install folder path is joined by plain concatenation, so it must end with a
                // path separator for fullPath to point inside that folder.
                var path = _setting.GetInstalfolderpath();
                var fullPath = path + @"Scheduler\MailboxMigrationScheduler.exe";
                using (var service = new TaskService())
                {
                    var task = service.NewTask();
                    task.RegistrationInfo.Description = "Migration Scheduler of Mail Data Migrator.";
                    task.RegistrationInfo.Author = "Mail Data Migrator";
                    task.RegistrationInfo.Date = DateTime.Now;

                    // The task may run on battery power, is restarted up to 3 times, needs an
                    // available network, and with StartWhenAvailable runs a missed start as soon
                    // as it can.
                    task.Settings.DisallowStartIfOnBatteries = false;
                    task.Settings.RestartCount = 3;
                    task.Settings.RunOnlyIfNetworkAvailable = true;
                    task.Settings.StopIfGoingOnBatteries = false;
                    task.Settings.StartWhenAvailable = true;

                    task.Triggers.AsParallel();
                    // A single time trigger that repeats every 30 minutes drives the scheduler.
                    var time = new TimeTrigger {Repetition = {Interval = TimeSpan.FromMinutes(30)}};
                    task.Triggers.Add(time);


                    // The scheduler executable receives the DomainId as its only argument.
                    task.Actions.Add(new ExecAction(fullPath, domain.DomainId.ToString()));

                    // The task path is MailboxMigration\<lower-cased domain name>Scheduler; for
                    // "example.com" that is MailboxMigration\example.comScheduler. DeleteScheduler
                    // has to build the same path to remove the task.
                    service.RootFolder.RegisterTaskDefinition($@"MailboxMigration\{domain.DomainName.ToLower()}Scheduler", task);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace, and the caller
                // receives false.
                _exceptionBusinessLayer.AddExceptionLog("Domain Business Layer", "Add Schedular", domain.DomainName, ex.Message);
                return false;
            }
        }

        public bool DeleteScheduler(Domain domain)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    // The name is not lower-cased here, so it matches the task AddScheduler
                    // registered only when DomainName is already lower case, as names read from
                    // tblDomains are. The true argument makes a missing task throw, which leads to
                    // false.
                    ts.RootFolder.DeleteTask(@"MailboxMigration\" + domain.DomainName + @"Scheduler", true);
                }
                return true;
            }
            catch (Exception ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("Domain Business Layer", "Delete Schedular", domain.DomainName, ex.Message);
                return false;
            }
        }

    }
}
