/*
 * Stores and reads mailbox rows in a SQLite database and drives the remote actions a mailbox
 * migration needs. Those actions are checking logins over IMAP or EWS, creating target mailboxes
 * or changing their passwords through remote PowerShell, importing CSV mailbox lists, emailing
 * mailbox owners and moving single failed messages. Each database method opens its own connection
 * from _connectionString, binds values as parameters and usually logs and swallows exceptions,
 * returning null, false, zero or an empty list. Boolean columns hold the text "True" or "False",
 * and passwords pass through _securePassword on every write and read. The higher-level methods
 * load a mailbox with GetMailbox, act on the remote server, then save the outcome with AddUpdate.
 */
using Google.Apis.Gmail.v1.Data;
using Microsoft.Exchange.WebServices.Data;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using Mailbox = Migrator3.Models.Mailbox;

namespace Migrator3.DataAccessLayer
{
    /// <summary>
    /// Mailbox data access plus the remote operations built on it. Each method is self-contained
    /// and keeps no state between calls beyond the three helper fields below and the members
    /// inherited from DALBase (_connectionString, _securePassword, _setting).
    /// </summary>
    public class DALMailbox : DALBase
    {
        /// <summary>
        /// Writes user-facing error records (category, method, domain and message), used when the
        /// PowerShell mailbox creation fails; it is separate from the exception log below, which
        /// receives full exception text.
        /// </summary>
        protected readonly ErrorLogsBusinessLayer _errorLogBusinessLayer = new ErrorLogsBusinessLayer();
        /// <summary>
        /// Shared exception logger. Some methods use it, while others create a fresh
        /// ExceptionBusinessLayer in their catch blocks; both end in the same AddExceptionLog call.
        /// </summary>
        protected readonly ExceptionBusinessLayer _exceptionBusinessLayer = new ExceptionBusinessLayer();

        /// <summary>
        /// One EWS helper instance serves every EWS call in this class: building ExchangeService
        /// objects, walking mailbox folders and moving or ignoring failed items.
        /// </summary>
        readonly Helpers.EWS _ewsHelper = new Helpers.EWS();

        #region Database Methods

        /// <summary>
        /// Loads one non-deleted mailbox by MailboxId, by MailboxAddress, or by both when both are
        /// set, and returns null when no row matches or anything fails. With neither set, only the
        /// IsDeleted filter remains, so the first non-deleted row the database returns is used.
        /// </summary>
        public Mailbox GetMailbox(Mailbox m)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                // (1=1) lets each optional filter below be appended with a leading And, without
                // tracking whether it is the first condition.
                string query = "Select * From tblMailboxes where (1=1) And (IsDeleted = @IsDeleted)";
                // A null address is treated as empty so the check below never dereferences null;
                // the parameter binding further down still reads the original property.
                string email = m.MailboxAddress ?? "";

                if (m.MailboxId != 0)
                {
                    query += " And (MailboxId = @MailboxId)";
                }

                if (email != "")
                {
                    query += " And (MailboxAddress = @MailboxAddress)";
                }

                // Wraps the filtered mailbox query in a subquery joined to tblDomains so the
                // domain's MigrationType comes back as DomainMigrationType. Because it is an inner
                // join, a mailbox whose DomainId has no domain row is not found at all.
                query = "SELECT m.*, d.MigrationType as DomainMigrationType FROM (" + query + ") as m INNER JOIN tblDomains as d ON d.DomainId = m.DomainId";

                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    // Both parameters are bound even when their filter was not appended; a zero id
                    // or a null address is bound as NULL.
                    cmd.Parameters.AddWithValue("@MailboxId", m.MailboxId == 0 ? (object)DBNull.Value : m.MailboxId);
                    cmd.Parameters.AddWithValue("@MailboxAddress", (m.MailboxAddress ?? (object)DBNull.Value));
                    // IsDeleted is a text column holding "True" or "False", so the filter compares
                    // against the string rather than a number or boolean.
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");

                    con.Open();

                    using (cmd)
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            // Only the first row is read; if an address matched several rows, the
                            // others are ignored.
                            if (reader.Read())
                            {
                                Mailbox objMailbox = new Mailbox();
                                objMailbox.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                                objMailbox.DomainId = Convert.ToInt32(reader["DomainId"]);
                                objMailbox.StateId = Convert.ToInt32(reader["StateId"]);
                                objMailbox.MailboxAddress = reader["MailboxAddress"].ToString();
                                var encMailboxPass = reader["MailboxPassword"].ToString();
                                // An empty or NULL password column yields null instead of an
                                // attempt to decrypt an empty value; otherwise the stored cipher
                                // text is decrypted through the shared helper.
                                objMailbox.MailboxPassword = string.IsNullOrEmpty(encMailboxPass) ? null : _securePassword.Decrypt(encMailboxPass);
                                objMailbox.TargetMailbox = reader["TargetMailbox"].ToString();
                                objMailbox.SendNotification = reader["SendNotification"].ToString();
                                objMailbox.IsStop = reader["IsStop"].ToString();
                                var encOffice365MailboxPass = reader["Office365MailboxPassword"].ToString();
                                objMailbox.Office365MailboxPassword = string.IsNullOrEmpty(encOffice365MailboxPass) ? null : _securePassword.Decrypt(encOffice365MailboxPass);
                                objMailbox.Office365MailboxAddress = reader["Office365MailboxAddress"].ToString();
                                // Creation is true only for the exact text "True". IsATCMigrated
                                // on the next line uses the opposite test, so any value other than
                                // "False", including NULL read as an empty string, counts as true.
                                objMailbox.Creation = reader["Creation"].ToString() == "True" ? true : false;
                                objMailbox.IsATCMigrated = reader["IsATCMigrated"].ToString() == "False" ? false : true;
                                objMailbox.access_token = reader["AccessToken"].ToString();
                                // Convert.ToInt32 throws on a NULL (DBNull) column, so a mailbox
                                // with no stored token gets 0 here instead of failing the whole
                                // load.
                                try
                                {
                                    objMailbox.expires_in = Convert.ToInt32(reader["ExpiresIn"]);
                                }
                                catch (Exception)
                                {
                                    objMailbox.expires_in = 0;
                                }
                                objMailbox.refresh_token = reader["RefreshToken"].ToString();
                                objMailbox.token_type = reader["TokenType"].ToString();
                                // These six flags have no fallback. Convert.ToBoolean accepts the
                                // stored "True"/"False" text but throws on NULL, which sends
                                // control to the outer catch and makes the whole lookup return
                                // null.
                                objMailbox.IsGCMigrated = Convert.ToBoolean(reader["IsGCMigrated"]);
                                objMailbox.IsGCalMigrated = Convert.ToBoolean(reader["IsGCalMigrated"]);
                                objMailbox.IsGTMigrated = Convert.ToBoolean(reader["IsGTMigrated"]);
                                objMailbox.IsGCOAuth = Convert.ToBoolean(reader["IsGCOAuth"]);
                                objMailbox.IsGCalOAuth = Convert.ToBoolean(reader["IsGCalOAuth"]);
                                objMailbox.IsGTOAuth = Convert.ToBoolean(reader["IsGTOAuth"]);
                                objMailbox.TargetAccessToken = reader["TargetAccessToken"].ToString();
                                objMailbox.TargetRefreshToken = reader["TargetRefreshToken"].ToString();
                                try
                                {
                                    objMailbox.TargetTokenExpireIn = Convert.ToInt32(reader["TargetTokenExpireIn"]);
                                }
                                catch (Exception)
                                {
                                    objMailbox.TargetTokenExpireIn = 0;
                                }
                                // NULL or unparsable token times become DateTime.MinValue instead
                                // of aborting the load; AddUpdate writes times back as text, so
                                // this parse must understand that text.
                                try
                                {
                                    objMailbox.TargetTokenCreatedTime = Convert.ToDateTime(reader["TargetTokenCreatedTime"]);
                                }
                                catch (Exception)
                                {
                                    objMailbox.TargetTokenCreatedTime = DateTime.MinValue;
                                }
                                // The domain's numeric MigrationType is cast to the enum without a
                                // range check. VerifyMailbox and the login checks switch on the
                                // domain's own MigrationType rather than on this copy.
                                objMailbox.DomainMigrationType = (MigrationType)(Convert.ToInt32(reader["DomainMigrationType"]));
                                try
                                {
                                    objMailbox.Created_Time = Convert.ToDateTime(reader["CreatedTime"]);
                                }
                                catch (Exception)
                                {
                                    objMailbox.Created_Time = DateTime.MinValue;
                                }

                                // Closed explicitly before returning; the enclosing using block
                                // would also dispose the connection.
                                con.Close();
                                return objMailbox;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Closing can itself throw, so it is guarded; the exception that gets logged is
                // still the original one.
                try
                {
                    con.Close();
                }
                catch (Exception)
                { }
                // handle exception gracefully
                _exceptionBusinessLayer.AddExceptionLog("DALMailbox", "GetMailbox", "Address=" + m.MailboxAddress, ex.ToString());
                // A failure and a 'not found' both return null, so the CSV importers, which test
                // for null, treat an address whose lookup failed the same as one that is not
                // stored.
                return null;
            }
        }

        /// <summary>
        /// Lists every non-deleted mailbox of m.DomainId, with TransferredSize summed from
        /// tblEmailRecords for each; DomainId is the only field of m that the query reads.
        /// </summary>
        public IEnumerable<Mailbox> ListMailbox(Mailbox m)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblMailboxes WHERE DomainId = @DomainId AND IsDeleted = @IsDeleted", con);

                    cmd.Parameters.AddWithValue("@DomainId", m.DomainId);
                    cmd.Parameters.AddWithValue("@StateId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@NotStateId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");

                    con.Open();

                    using (cmd)
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            List<Mailbox> mailboxList = new List<Mailbox>();
                            while (reader.Read())
                            {
                                Mailbox objMailbox = new Mailbox();
                                objMailbox.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                                objMailbox.DomainId = Convert.ToInt32(reader["DomainId"]);
                                objMailbox.StateId = Convert.ToInt32(reader["StateId"]);
                                objMailbox.MailboxAddress = reader["MailboxAddress"].ToString();
                                var encMailboxPass = reader["MailboxPassword"].ToString();
                                objMailbox.MailboxPassword = string.IsNullOrEmpty(encMailboxPass) ? null : _securePassword.Decrypt(encMailboxPass);
                                objMailbox.IsStop = reader["IsStop"].ToString();
                                var encOffice365MailboxPass = reader["Office365MailboxPassword"].ToString();
                                objMailbox.Office365MailboxPassword = string.IsNullOrEmpty(encOffice365MailboxPass) ? null : _securePassword.Decrypt(encOffice365MailboxPass);
                                objMailbox.Office365MailboxAddress = reader["Office365MailboxAddress"].ToString();
                                objMailbox.Creation = reader["Creation"].ToString() == "True" ? true : false;
                                objMailbox.IsATCMigrated = reader["IsATCMigrated"].ToString() == "False" ? false : true;
                                // Each row triggers a separate TotalTransferredSize query on its
                                // own connection while this reader is still open, so a domain with
                                // n mailboxes costs n + 1 queries.
                                objMailbox.TransferredSize = TotalTransferredSize(objMailbox.MailboxId);
                                mailboxList.Add(objMailbox);
                            }

                            return mailboxList;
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
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("DALMailbox", "ListMailbox", "Domainid=" + m.DomainId.ToString(), ex.ToString());
                // Errors are logged and an empty list is returned, so the caller sees the same
                // result as for a domain with no mailboxes.
                return new List<Mailbox>();
            }
        }

        /// <summary>
        /// Counts tblServices rows whose ServiceOAuth is still "False". It returns 0 on any error
        /// without logging, the same value as when no such rows exist.
        /// </summary>
        public int GetServiceCount()
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            int count = 0;
            try
            {
                using (con)
                {
                    string query = "SELECT COUNT(*) FROM tblServices WHERE ServiceOAuth = @ServiceOAuth";
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@ServiceOAuth", "False");

                    con.Open();

                    using (cmd)
                    {
                        count = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    return count;
                }
            }
            catch (Exception)
            {
                try
                {
                    con.Close();
                }
                catch (Exception)
                { }
                return 0;
            }
        }

        /// <summary>
        /// Saves a mailbox together with the OAuth token in p. MailboxId 0 inserts a new row, and
        /// any other id updates that row unless it is soft-deleted. Returns true when at least one
        /// row was written.
        /// </summary>
        public bool AddAccessToken(Mailbox mailbox, GooglePlusAccessToken p)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string IsStop, IsDeleted, IsATCMigrated, query;
                // The INSERT statement lists no token columns, so on this branch the values bound
                // from p are not stored; tokens reach the table only through the UPDATE branch.
                if (mailbox.MailboxId == 0)
                {
                    IsStop = "False";
                    IsDeleted = "False";
                    IsATCMigrated = "False";
                    query = "INSERT INTO tblMailboxes (DomainId,MailboxAddress,MailboxPassword,StateId,TargetMailbox,IsDeleted,IsStop,SendNotification,Office365MailboxPassword,Office365MailboxAddress,Creation,IsATCMigrated) " +
                            "VALUES(@DomainId, @MailboxAddress, @MailboxPassword, @StateId, @TargetMailbox, @IsDeleted, @IsStop, @SendNotification, @Office365MailboxPassword, @Office365MailboxAddress, @Creation, @IsATCMigrated)";
                }
                else
                {
                    // Flags are normalised to exactly "True" or "False" so the string comparisons
                    // made when reading stay reliable; any IsStop value other than "True" is saved
                    // as "False".
                    IsStop = mailbox.IsStop == "True" ? "True" : "False";
                    IsATCMigrated = mailbox.IsATCMigrated == false ? "False" : "True";
                    IsDeleted = "False";

                    query = "UPDATE tblMailboxes SET DomainId = @DomainId, MailboxAddress = @MailboxAddress, MailboxPassword = @MailboxPassword, StateId = @StateId, TargetMailbox = @TargetMailbox, " +
                                "IsStop = @IsStop, SendNotification = @SendNotification, Office365MailboxPassword = @Office365MailboxPassword, Office365MailboxAddress = @Office365MailboxAddress, " +
                                "Creation = @Creation, IsATCMigrated = @IsATCMigrated, " +
                                "AccessToken = @AccessToken, ExpiresIn = @ExpiresIn, RefreshToken = @RefreshToken, TokenType = @TokenType, CreatedTime = @CreatedTime " +
                                "WHERE MailboxId = @MailboxId AND IsDeleted!= 'True'";
                }
                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@MailboxId", mailbox.MailboxId == 0 ? (object)DBNull.Value : mailbox.MailboxId);
                    cmd.Parameters.AddWithValue("@DomainId", mailbox.DomainId);
                    // A StateId of 0 is saved as 1, so every stored mailbox has a non-zero state.
                    cmd.Parameters.AddWithValue("@StateId", mailbox.StateId == 0 ? 1 : mailbox.StateId);
                    // Addresses are stored lower-cased. A null address throws
                    // NullReferenceException here, which the catch turns into a false result.
                    cmd.Parameters.AddWithValue("@MailboxAddress", mailbox.MailboxAddress.ToLower());
                    // Passwords are encrypted before storage, and an empty password is stored as
                    // NULL, which GetMailbox reads back as null.
                    cmd.Parameters.AddWithValue("@MailboxPassword", !string.IsNullOrEmpty(mailbox.MailboxPassword) ? _securePassword.Encrypt(mailbox.MailboxPassword) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetMailbox", mailbox.TargetMailbox == "True" ? "True" : "False");
                    cmd.Parameters.AddWithValue("@IsStop", IsStop);
                    cmd.Parameters.AddWithValue("@SendNotification", mailbox.SendNotification == "True" ? "True" : "False");
                    cmd.Parameters.AddWithValue("@Office365MailboxPassword", !string.IsNullOrEmpty(mailbox.Office365MailboxPassword) ? _securePassword.Encrypt(mailbox.Office365MailboxPassword) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Office365MailboxAddress", !string.IsNullOrEmpty(mailbox.Office365MailboxAddress) ? mailbox.Office365MailboxAddress.ToLower() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Creation", mailbox.Creation ? "True" : "False");
                    cmd.Parameters.AddWithValue("@IsATCMigrated", IsATCMigrated);
                    // Token values come from p, not from the mailbox object; a null p throws here
                    // and the method returns false through the catch.
                    cmd.Parameters.AddWithValue("@AccessToken", p.access_token);
                    cmd.Parameters.AddWithValue("@ExpiresIn", p.expires_in);
                    cmd.Parameters.AddWithValue("@RefreshToken", p.refresh_token);
                    cmd.Parameters.AddWithValue("@TokenType", p.token_type);
                    cmd.Parameters.AddWithValue("@CreatedTime", p.Created_Time);
                    cmd.Parameters.AddWithValue("@IsDeleted", IsDeleted);
                    
                    con.Open();

                    using (cmd)
                    {
                        // ExecuteNonQuery returns the affected row count; 0 means the UPDATE found
                        // no live row with that id.
                        int result = cmd.ExecuteNonQuery();

                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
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
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("DALMailbox", "AddUpdate", "Address=" + mailbox.MailboxAddress, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Inserts a mailbox when MailboxId is 0, otherwise updates that row with every stored
        /// field, including source and target OAuth tokens and the per-service migration and OAuth
        /// flags. Returns true when a row was written, and false when none matched or an exception
        /// was logged. Most methods in this class save their changes through this call.
        /// </summary>
        public bool AddUpdate(Mailbox mailbox)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string IsStop, IsDeleted, IsATCMigrated, IsGCMigrated, IsGCalMigrated, IsGTMigrated, IsGCOAuth, IsGCalOAuth, IsGTOAuth, query;
                // A new row starts with every status flag "False", whatever the mailbox object
                // holds; the caller's flag values are only honoured on update.
                if (mailbox.MailboxId == 0)
                {
                    IsStop = "False";
                    IsDeleted = "False";
                    IsATCMigrated = "False";
                    IsGCMigrated = "False";
                    IsGCalMigrated = "False";
                    IsGTMigrated = "False";
                    IsGCOAuth = "False";
                    IsGCalOAuth = "False";
                    IsGTOAuth = "False";
                    // The insert stores the source token columns but none of the Target* token
                    // columns; those are written only by the UPDATE below.
                    query = "INSERT INTO tblMailboxes (DomainId, MailboxAddress, MailboxPassword, StateId, TargetMailbox, IsDeleted, IsStop, SendNotification, Office365MailboxPassword, Office365MailboxAddress, Creation, IsATCMigrated, " +
                            "AccessToken, ExpiresIn, RefreshToken, CreatedTime, IsGCMigrated, IsGCalMigrated, IsGTMigrated, IsGCOAuth, IsGCalOAuth, IsGTOAuth) " +
                            "VALUES(@DomainId, @MailboxAddress, @MailboxPassword, @StateId, @TargetMailbox, @IsDeleted, @IsStop, @SendNotification, @Office365MailboxPassword, @Office365MailboxAddress, @Creation, @IsATCMigrated, " +
                            "@AccessToken, @ExpiresIn, @RefreshToken, @CreatedTime, @IsGCMigrated, @IsGCalMigrated, @IsGTMigrated, @IsGCOAuth, @IsGCalOAuth, @IsGTOAuth)";
                }
                else
                {
                    IsStop = mailbox.IsStop == "True" ? "True" : "False";
                    IsATCMigrated = mailbox.IsATCMigrated == false ? "False" : "True";
                    IsGCMigrated = mailbox.IsGCMigrated == false ? "False" : "True";
                    IsGCalMigrated = mailbox.IsGCalMigrated == false ? "False" : "True";
                    IsGTMigrated = mailbox.IsGTMigrated == false ? "False" : "True";
                    IsGCOAuth = mailbox.IsGCOAuth == false ? "False" : "True";
                    IsGCalOAuth = mailbox.IsGCalOAuth == false ? "False" : "True";
                    IsGTOAuth = mailbox.IsGTOAuth == false ? "False" : "True";
                    IsDeleted = "False";

                    // The WHERE clause skips soft-deleted rows, so updating a deleted mailbox
                    // writes nothing and returns false.
                    query = "UPDATE tblMailboxes SET DomainId = @DomainId, MailboxAddress = @MailboxAddress, MailboxPassword = @MailboxPassword, StateId = @StateId, TargetMailbox = @TargetMailbox, " +
                                "IsStop = @IsStop, SendNotification = @SendNotification, Office365MailboxPassword = @Office365MailboxPassword, Office365MailboxAddress = @Office365MailboxAddress, " +
                                "Creation = @Creation, IsATCMigrated = @IsATCMigrated, " +
                                "AccessToken = @AccessToken, ExpiresIn = @ExpiresIn, RefreshToken = @RefreshToken, CreatedTime = @CreatedTime, IsGCMigrated = @IsGCMigrated, IsGCalMigrated = @IsGCalMigrated, IsGTMigrated = @IsGTMigrated, IsGCOAuth = @IsGCOAuth, IsGCalOAuth = @IsGCalOAuth, IsGTOAuth = @IsGTOAuth, " +
                                " TargetAccessToken = @TargetAccessToken, TargetTokenExpireIn = @TargetTokenExpireIn,TargetRefreshToken = @TargetRefreshToken, TargetTokenCreatedTime = @TargetTokenCreatedTime " +
                                "WHERE MailboxId = @MailboxId AND IsDeleted!= 'True'";
                }

                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@MailboxId", mailbox.MailboxId == 0 ? (object)DBNull.Value : mailbox.MailboxId);
                    cmd.Parameters.AddWithValue("@DomainId", mailbox.DomainId);
                    cmd.Parameters.AddWithValue("@StateId", mailbox.StateId == 0 ? 1 : mailbox.StateId);
                    cmd.Parameters.AddWithValue("@MailboxAddress", mailbox.MailboxAddress.ToLower());
                    cmd.Parameters.AddWithValue("@MailboxPassword", !string.IsNullOrEmpty(mailbox.MailboxPassword) ? _securePassword.Encrypt(mailbox.MailboxPassword) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetMailbox", mailbox.TargetMailbox == "True" ? "True" : "False");
                    cmd.Parameters.AddWithValue("@IsStop", IsStop);
                    cmd.Parameters.AddWithValue("@SendNotification", mailbox.SendNotification == "True" ? "True" : "False");
                    cmd.Parameters.AddWithValue("@Office365MailboxPassword", !string.IsNullOrEmpty(mailbox.Office365MailboxPassword) ? _securePassword.Encrypt(mailbox.Office365MailboxPassword) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Office365MailboxAddress", !string.IsNullOrEmpty(mailbox.Office365MailboxAddress) ? mailbox.Office365MailboxAddress.ToLower() : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@Creation", mailbox.Creation ? "True" : "False");
                    cmd.Parameters.AddWithValue("@IsATCMigrated", IsATCMigrated);
                    // Empty strings and zero numbers are stored as NULL, so GetMailbox's fallbacks
                    // (empty text, 0 and DateTime.MinValue) apply when they are read back.
                    cmd.Parameters.AddWithValue("@AccessToken", !string.IsNullOrEmpty(mailbox.access_token) ? mailbox.access_token : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@ExpiresIn", mailbox.expires_in == 0 ? (object)DBNull.Value : mailbox.expires_in);
                    cmd.Parameters.AddWithValue("@RefreshToken", !string.IsNullOrEmpty(mailbox.refresh_token) ? mailbox.refresh_token : (object)DBNull.Value);
                    // Convert.ToString writes the time in the current culture's text form, and
                    // GetMailbox parses it back with Convert.ToDateTime. If the two run under
                    // different cultures the parse can fail, and the read then yields
                    // DateTime.MinValue.
                    cmd.Parameters.AddWithValue("@CreatedTime", !string.IsNullOrEmpty(Convert.ToString(mailbox.Created_Time)) ? Convert.ToString(mailbox.Created_Time) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@IsGCMigrated", IsGCMigrated);
                    cmd.Parameters.AddWithValue("@IsGCalMigrated", IsGCalMigrated);
                    cmd.Parameters.AddWithValue("@IsGTMigrated", IsGTMigrated);
                    cmd.Parameters.AddWithValue("@IsGCOAuth", IsGCOAuth);
                    cmd.Parameters.AddWithValue("@IsGCalOAuth", IsGCalOAuth);
                    cmd.Parameters.AddWithValue("@IsGTOAuth", IsGTOAuth);
                    cmd.Parameters.AddWithValue("@TargetAccessToken", !string.IsNullOrEmpty(mailbox.TargetAccessToken) ? mailbox.TargetAccessToken : (object)DBNull.Value);
                    // A TargetTokenExpireIn of 0 is written as NULL; GetMailbox turns NULL back
                    // into 0.
                    cmd.Parameters.AddWithValue("@TargetTokenExpireIn", mailbox.TargetTokenExpireIn == 0 ? (object)DBNull.Value : mailbox.TargetTokenExpireIn);
                    cmd.Parameters.AddWithValue("@TargetRefreshToken", !string.IsNullOrEmpty(mailbox.TargetRefreshToken) ? mailbox.TargetRefreshToken : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@TargetTokenCreatedTime", !string.IsNullOrEmpty(Convert.ToString(mailbox.TargetTokenCreatedTime)) ? Convert.ToString(mailbox.TargetTokenCreatedTime) : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@IsDeleted", IsDeleted);

                    con.Open();

                    using (cmd)
                    {
                        int result = cmd.ExecuteNonQuery();

                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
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
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("DALMailbox", "AddUpdate", "Address=" + mailbox.MailboxAddress, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Soft-deletes by setting IsDeleted to "True". It marks every mailbox of domainId when
        /// that id is non-zero, otherwise the single mailbox mailboxId. Returns true when any row
        /// changed.
        /// </summary>
        public bool DeleteMailbox(int domainId, int mailboxId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string query = "";
                // domainId takes precedence when both ids are given, so deleting a single mailbox
                // requires passing 0 as the domain.
                if (domainId != 0)
                {
                    query = "UPDATE tblMailboxes SET IsDeleted = @IsDeleted where DomainId = @DomainId";
                }
                else if (mailboxId != 0)
                {
                    query = "UPDATE tblMailboxes SET IsDeleted = @IsDeleted where MailboxId = @MailboxId";
                }
                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    // Both parameters are always bound; only the one named in the chosen statement
                    // takes effect.
                    cmd.Parameters.AddWithValue("@MailboxId", mailboxId == 0 ? (object)DBNull.Value : mailboxId);
                    cmd.Parameters.AddWithValue("@DomainId", domainId == 0 ? (object)DBNull.Value : domainId);
                    cmd.Parameters.AddWithValue("@IsDeleted", "True");

                    con.Open();

                    using (cmd)
                    {
                        int result = cmd.ExecuteNonQuery();

                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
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
                { }
                // handle exception gracefully
                _exceptionBusinessLayer.AddExceptionLog("DALMailbox", "DeleteMailbox", "NIL", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Uses the same selection as ListMailbox(Mailbox) but includes TargetMailbox and omits the
        /// transfer totals. It has no try/catch, so database and decryption errors reach the
        /// caller.
        /// </summary>
        public IEnumerable<Mailbox> ListMailboxForUpdate(Domain domain)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblMailboxes WHERE DomainId = @DomainId AND IsDeleted = @IsDeleted", con);

                cmd.Parameters.AddWithValue("@DomainId", domain.DomainId);
                cmd.Parameters.AddWithValue("@StateId", DBNull.Value);
                cmd.Parameters.AddWithValue("@NotStateId", DBNull.Value);
                cmd.Parameters.AddWithValue("@IsDeleted", "False");

                con.Open();

                using (cmd)
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<Mailbox> mailboxList = new List<Mailbox>();
                        while (reader.Read())
                        {
                            Mailbox objMailbox = new Mailbox();
                            objMailbox.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                            objMailbox.DomainId = Convert.ToInt32(reader["DomainId"]);
                            objMailbox.StateId = Convert.ToInt32(reader["StateId"]);
                            objMailbox.MailboxAddress = reader["MailboxAddress"].ToString();
                            var encMailboxPass = reader["MailboxPassword"].ToString();
                            objMailbox.MailboxPassword = string.IsNullOrEmpty(encMailboxPass) ? null : _securePassword.Decrypt(encMailboxPass);
                            objMailbox.TargetMailbox = reader["TargetMailbox"].ToString();
                            objMailbox.IsStop = reader["IsStop"].ToString();
                            var encOffice365MailboxPass = reader["Office365MailboxPassword"].ToString();
                            objMailbox.Office365MailboxPassword = string.IsNullOrEmpty(encOffice365MailboxPass) ? null : _securePassword.Decrypt(encOffice365MailboxPass);
                            objMailbox.Office365MailboxAddress = reader["Office365MailboxAddress"].ToString();
                            objMailbox.IsATCMigrated = reader["IsATCMigrated"].ToString() == "False" ? false : true;
                            mailboxList.Add(objMailbox);
                        }
                        return mailboxList;
                    }
                }
            }
        }

        /// <summary>
        /// Returns one page of non-deleted mailboxes, ordered by address and optionally filtered by
        /// address substring, state and domain, each with email totals and transferred size. Paging
        /// is done in memory: every matching row is read and numbered from 1, and only the rows
        /// inside the window are kept.
        /// </summary>
        public List<Mailbox> PagedListMailbox(string address, int domainid, int stateId, int page, int pageSize)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                // The window bounds are exclusive. Page 3 with pageSize 10 gives FirstRecord 20
                // and LastRecord 31, which keeps records 21 to 30. Page 0 gives bounds -10 and 1,
                // so nothing is kept.
                int FirstRecord = (page - 1) * pageSize;
                int LastRecord = (page * pageSize) + 1;
                string query = " Select * ";
                string FromClause = " From tblMailboxes ";
                query += FromClause;

                string whereClause = " where (1=1) And (IsDeleted = @IsDeleted) ";

                if (!string.IsNullOrEmpty(address))
                {
                    // The address filter is a substring match: the parameter below wraps the text
                    // in %, so "smith" matches any address containing it.
                    whereClause += " And (MailboxAddress LIKE @Address) ";
                }
                if (stateId != 0)
                {
                    whereClause += " And (StateId = @StateId) ";
                }
                if (domainid != 0)
                {
                    whereClause += " And (DomainId = @DomainId) ";
                }

                query += whereClause;
                query += " ORDER BY tblMailboxes.MailboxAddress ASC";

                List<Mailbox> MailboxList = new List<Mailbox>();

                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@DomainId", domainid == 0 ? (object)DBNull.Value : domainid);
                    cmd.Parameters.AddWithValue("@Address", !string.IsNullOrEmpty(address) ? "%" + address + "%" : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@StateId", stateId == 0 ? (object)DBNull.Value : stateId);
                    cmd.Parameters.AddWithValue("@CurrentPage", page == 0 ? (object)DBNull.Value : page);
                    cmd.Parameters.AddWithValue("@PageSize", pageSize == 0 ? (object)DBNull.Value : pageSize);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");

                    con.Open();

                    using (cmd)
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            int recordNumberIndex = 1;
                            while (reader.Read())
                            {
                                Mailbox mailbox = new Mailbox();
                                mailbox.RecordNumber = recordNumberIndex;
                                mailbox.MailboxId = Convert.ToInt32(reader["MailboxId"]);
                                int mailboxId = mailbox.MailboxId;
                                mailbox.DomainId = Convert.ToInt32(reader["DomainId"]);
                                mailbox.StateId = Convert.ToInt32(reader["StateId"]);
                                mailbox.MailboxAddress = reader["MailboxAddress"].ToString();
                                var encMailboxPass = reader["MailboxPassword"].ToString();
                                mailbox.MailboxPassword = string.IsNullOrEmpty(encMailboxPass) ? null : _securePassword.Decrypt(encMailboxPass);
                                mailbox.IsStop = reader["IsStop"].ToString();
                                var encOffice365MailboxPass = reader["Office365MailboxPassword"].ToString();
                                mailbox.Office365MailboxPassword = string.IsNullOrEmpty(encOffice365MailboxPass) ? null : _securePassword.Decrypt(encOffice365MailboxPass);
                                mailbox.Office365MailboxAddress = reader["Office365MailboxAddress"].ToString();
                                mailbox.Creation = reader["Creation"].ToString() == "True" ? true : false;
                                mailbox.IsATCMigrated = reader["IsATCMigrated"].ToString() == "False" ? false : true;
                                mailbox.IsGCMigrated = reader["IsGCMigrated"].ToString() == "False" ? false : true;
                                // These three aggregates run for every matching row, including
                                // rows outside the requested page, each on its own connection.
                                mailbox.TotalEmails = TotalEmails(mailboxId);
                                mailbox.TransferredEmails = TotalTransferredEmails(mailboxId);
                                mailbox.TransferredSize = TotalTransferredSize(mailboxId);

                                if (mailbox.RecordNumber > FirstRecord && mailbox.RecordNumber < LastRecord)
                                {
                                    MailboxList.Add(mailbox);
                                }
                                recordNumberIndex += 1;
                            }
                        }
                    }
                    // The list holds at most pageSize mailboxes, or fewer on the last page.
                    return MailboxList;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    con.Close();
                }
                catch (Exception)
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("DALMailbox", "PagedListMailbox", "NIL", ex.ToString());
                return new List<Mailbox>();
            }
        }

        /// <summary>
        /// Counts the rows PagedListMailbox would page through, using the same three optional
        /// filters, so the two stay consistent for a pager.
        /// </summary>
        public int MailboxCount(string address, int domainid, int stateId, int page, int pageSize)
        {
            int recordCount = 0;
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string query = " Select Count(*) ";
                string FromClause = " From tblMailboxes ";
                query += FromClause;

                string whereClause = " where (1=1) And (IsDeleted = @IsDeleted) ";

                if (!string.IsNullOrEmpty(address))
                {
                    whereClause += " And (MailboxAddress LIKE @Address) ";
                }
                if (stateId != 0)
                {
                    whereClause += " And (StateId = @StateId) ";
                }
                if (domainid != 0)
                {
                    whereClause += " And (DomainId = @DomainId) ";
                }

                query += whereClause;
                query += " ORDER BY tblMailboxes.MailboxAddress ASC";

                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@DomainId", domainid == 0 ? (object)DBNull.Value : domainid);
                    cmd.Parameters.AddWithValue("@Address", !string.IsNullOrEmpty(address) ? "%" + address + "%" : (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@StateId", stateId == 0 ? (object)DBNull.Value : stateId);
                    cmd.Parameters.AddWithValue("@CurrentPage", page == 0 ? (object)DBNull.Value : page);
                    cmd.Parameters.AddWithValue("@PageSize", pageSize == 0 ? (object)DBNull.Value : pageSize);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");
                    con.Open();

                    using (cmd)
                    {
                        recordCount = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    return recordCount;
                }
            }
            catch (Exception)
            {

            }
            // Any failure ends here and returns 0 without logging.
            return 0;
        }

        /// <summary>
        /// Sums TotalEmails over the mailbox's tblEmailRecords rows with IgnoreSync = 0. With no
        /// such rows SUM yields NULL, Convert.ToInt32 throws on DBNull and the method returns 0. A
        /// MailboxId of 0 is bound as NULL, matches nothing and also gives 0.
        /// </summary>
        public int TotalEmails(int MailboxId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            int totalEmails;
            string query = "Select sum(TotalEmails)  from tblEmailRecords where MailboxId = @MailboxId and IgnoreSync = 0";
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand(query, con);
                cmd.Parameters.AddWithValue("@MailboxId", MailboxId == 0 ? (object)DBNull.Value : MailboxId);
                // Opening the connection is outside the try, so a connection failure propagates to
                // the caller instead of returning 0.
                con.Open();
                try
                {
                    totalEmails = Convert.ToInt32(cmd.ExecuteScalar());
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            return totalEmails;
        }

        /// <summary>
        /// Same pattern as TotalEmails but summing TransferredEmails; the MailboxView list divides
        /// this by TotalEmails to get a percentage.
        /// </summary>
        public int TotalTransferredEmails(int MailboxId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            int totalEmails;
            string query = "Select sum(TransferredEmails)  from tblEmailRecords where MailboxId = @MailboxId and IgnoreSync = 0";
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand(query, con);
                cmd.Parameters.AddWithValue("@MailboxId", MailboxId == 0 ? (object)DBNull.Value : MailboxId);
                con.Open();
                try
                {
                    totalEmails = Convert.ToInt32(cmd.ExecuteScalar());
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            return totalEmails;
        }

        /// <summary>
        /// Sums TransferredSize over non-ignored records and rounds the result to two decimals; for
        /// example, rows of 1.5 and 0.236 sum to 1.736, which is returned as 1.74. MoveMailboxes
        /// writes this column in megabytes.
        /// </summary>
        public double TotalTransferredSize(int MailboxId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            double totalSize;
            string query = "Select sum(TransferredSize)  from tblEmailRecords where MailboxId = @MailboxId and IgnoreSync = 0";
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand(query, con);
                cmd.Parameters.AddWithValue("@MailboxId", MailboxId == 0 ? (object)DBNull.Value : MailboxId);
                con.Open();
                try
                {
                    totalSize = Math.Round(Convert.ToDouble(cmd.ExecuteScalar()), 2);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            return Math.Round(totalSize, 4);
        }

        /// <summary>
        /// Overwrites one folder's tblEmailRecords row with the remaining failed UIDs, stored
        /// comma-separated, and with the new transferred count and size. The counts are set rather
        /// than added, so callers must pass totals that already include the change.
        /// </summary>
        public void AddFailedUid(int mailboxid, string foldername, List<string> failedUids, int transferredEmails, double transferredSize)
        {
            try
            {
                string uids = "";
                // Joins the list with commas and no trailing comma: ["12","15","20"] gives
                // "12,15,20", and an empty list stores an empty string.
                if (failedUids.Count != 0)
                {
                    int index = 0;
                    foreach (var uid in failedUids)
                    {
                        uids = uids + uid;
                        if (index != (failedUids.Count - 1))
                        {
                            uids = uids + ",";
                        }
                        index++;
                    }
                }

                using (var con = new SQLiteConnection(_connectionString))
                {
                    // The row is matched by mailbox and folder name together; if no row matches,
                    // nothing is written and no error is raised.
                    var query = "UPDATE tblEmailRecords SET FailedEmailUIDs = @FailedEmailUIDs, TransferredEmails = @transferredEmails, TransferredSize = @transferredSize WHERE MailboxId = @MailboxId AND FolderName=@FolderName";
                    var cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@MailboxId", mailboxid);
                    cmd.Parameters.AddWithValue("@FolderName", foldername);
                    cmd.Parameters.AddWithValue("@FailedEmailUIDs", uids);
                    cmd.Parameters.AddWithValue("@transferredEmails", transferredEmails);
                    cmd.Parameters.AddWithValue("@transferredSize", transferredSize);

                    con.Open();

                    using (cmd)
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("DALMailbox", "AddFailedUid", "NIL", ex.ToString());
            }
        }

        /// <summary>
        /// Counts non-deleted mailboxes whose StateId is not 6 by stepping through every returned
        /// row, and returns -1 after logging a failure. The CSV importers subtract this from the
        /// licensed user count to get how many mailboxes they may still add.
        /// </summary>
        public int Count()
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblMailboxes WHERE StateId!=@NotStateId AND IsDeleted = @IsDeleted", con);

                    cmd.Parameters.AddWithValue("@DomainId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@StateId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@NotStateId", 6);
                    cmd.Parameters.AddWithValue("@IsDeleted", "False");

                    int rowCount = 0;

                    con.Open();

                    using (cmd)
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rowCount = rowCount + 1;
                            }
                            return rowCount;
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
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("DALMailbox", "Count", "-", ex.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Returns every tblConfig row of a section as name/value pairs in OrderBy order.
        /// SendEmailNotification reads section 1 by position, so the row order matters to it. There
        /// is no exception handling.
        /// </summary>
        public List<Config> EmailNotification(int ConfigSectionId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId Order By OrderBy ASC", con);

                cmd.Parameters.AddWithValue("@ConfigSectionId", ConfigSectionId);
                con.Open();

                using (cmd)
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<Config> configList = new List<Config>();
                        while (reader.Read())
                        {
                            Config objConfig = new Config();
                            objConfig.Name = Convert.ToString(reader["Name"]);
                            objConfig.Value = Convert.ToString(reader["Value"]);
                            configList.Add(objConfig);
                        }
                        return configList;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the EmailText entry of a section. If several rows match, the last one read wins;
        /// with none, the Config comes back with its fields unset.
        /// </summary>
        public Config EmailText(int ConfigSectionId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId AND Name = 'EmailText' Order By OrderBy ASC", con);

                cmd.Parameters.AddWithValue("@ConfigSectionId", ConfigSectionId);
                con.Open();

                using (cmd)
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        Config objConfig = new Config();
                        while (reader.Read())
                        {
                            objConfig.Name = Convert.ToString(reader["Name"]);
                            objConfig.Value = Convert.ToString(reader["Value"]);
                        }
                        return objConfig;
                    }
                }
            }
        }

        /// <summary>
        /// Same query as EmailNotification, returning a section's name/value pairs in OrderBy
        /// order; errors reach the caller.
        /// </summary>
        public List<Config> GoogleCredentials(int ConfigSectionId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            using (con)
            {
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId Order By OrderBy ASC", con);

                cmd.Parameters.AddWithValue("@ConfigSectionId", ConfigSectionId);
                con.Open();

                using (cmd)
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<Config> configList = new List<Config>();
                        while (reader.Read())
                        {
                            Config objConfig = new Config();
                            objConfig.Name = Convert.ToString(reader["Name"]);
                            objConfig.Value = Convert.ToString(reader["Value"]);
                            configList.Add(objConfig);
                        }
                        return configList;
                    }
                }
            }
        }

        /// <summary>
        /// Sets ServiceOAuth on the single tblServices row with the given ServiceId; returns true
        /// only if that row exists.
        /// </summary>
        public bool UpdateGoogleService(GoogleServices gs)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string query = "UPDATE tblServices SET ServiceOAuth = @ServiceOAuth WHERE ServiceId = @ServiceId";

                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@ServiceOAuth", gs.ServiceOAuth);
                    cmd.Parameters.AddWithValue("@ServiceId", gs.ServiceId);

                    con.Open();

                    using (cmd)
                    {
                        int result = cmd.ExecuteNonQuery();
                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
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
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("Configuration", "UpdateConfigurations", "DataBase Error", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sets ServiceOAuth on every tblServices row whose ConfigState is "True" in one statement,
        /// and returns false when no row has that state.
        /// </summary>
        public bool UpdateGoogleServiceOAuth(GoogleServices gs)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string query = "UPDATE tblServices SET ServiceOAuth = @ServiceOAuth WHERE ConfigState = @ConfigState";

                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@ServiceOAuth", gs.ServiceOAuth);
                    cmd.Parameters.AddWithValue("@ConfigState", "True");

                    con.Open();

                    using (cmd)
                    {
                        int result = cmd.ExecuteNonQuery();
                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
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
                { }
                // handle exception gracefully
                ExceptionBusinessLayer eobj = new ExceptionBusinessLayer();
                eobj.AddExceptionLog("Configuration", "UpdateConfigurations", "DataBase Error", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Sets IgnoreSync on one tblEmailRecords row. Rows with a non-zero value drop out of
        /// TotalEmails, TotalTransferredEmails and TotalTransferredSize, which sum only rows with
        /// IgnoreSync = 0.
        /// </summary>
        public bool SetIgnoreSync(int IgnoreSync, int recordId)
        {
            SQLiteConnection con = new SQLiteConnection(_connectionString);
            try
            {
                string query = "UPDATE tblEmailRecords SET IgnoreSync = @IgnoreSync WHERE RecordId = @RecordId";
                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);

                    cmd.Parameters.AddWithValue("@IgnoreSync", IgnoreSync);
                    cmd.Parameters.AddWithValue("@RecordId", recordId);

                    con.Open();

                    using (cmd)
                    {
                        int result = cmd.ExecuteNonQuery();

                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    con.Close();
                }
                catch (Exception)
                { }
                return false;
            }
        }

        /// <summary>
        /// Deletes every tblEmailRecords row of a mailbox so its progress starts from zero. The
        /// rows are counted first so that a mailbox with nothing recorded returns true, rather than
        /// the false a zero-row delete would give.
        /// </summary>
        public bool ResetMailbox(int mailboxId)
        {
            try
            {
                var con = new SQLiteConnection(_connectionString);

                // The count only decides which result to return; every row is read just to be
                // counted.
                SQLiteCommand countCommand = new SQLiteCommand("SELECT * FROM tblEmailRecords where MailboxId = @MailboxId", con);

                countCommand.Parameters.AddWithValue("@MailboxId", mailboxId);

                con.Open();

                int recordCount = 0;
                using (countCommand)
                {
                    using (SQLiteDataReader countReader = countCommand.ExecuteReader())
                    {
                        while (countReader.Read())
                        {
                            recordCount++;
                        }
                    }
                }

                // With no records the using block below is never reached, so the connection is
                // closed here.
                if (recordCount == 0)
                {
                    con.Close();
                    return true;
                }

                string query = "DELETE from tblEmailRecords where MailboxId = @MailboxId";

                // The connection already opened for counting is reused for the delete and disposed
                // when this block ends.
                using (con)
                {
                    SQLiteCommand cmd = new SQLiteCommand(query, con);
                    cmd.Parameters.AddWithValue("@MailboxId", mailboxId == 0 ? (object)DBNull.Value : mailboxId);
                    try
                    {
                        // A delete error returns false here; the outer catch covers failures in
                        // opening and counting.
                        int result = cmd.ExecuteNonQuery();

                        if (result == 0)
                        {
                            return false;
                        }
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion Database Methods

        #region Custom Methods

        /// <summary>
        /// Creates the target mailbox on the domain's Exchange server through a remote PowerShell
        /// session, using the stored source address and password. On success the mailbox row is
        /// marked TargetMailbox "True" and saved. On failure the pipeline errors or the exception
        /// message go to the error log and false is returned.
        /// </summary>
        public bool CreateTargetMailbox(int domainId, int mailboxId, string firstName, string lastName)
        {
            // Declared outside the try so the catch can put them in the error log; they stay empty
            // if the failure happens before they are filled.
            var domain = "";
            var mailboxAddress = "";
            Runspace runspace = null;
            try
            {
                var exchange = new Helpers.Exchange();
                // The random number is appended to the address's user part to form SamAccountName,
                // e.g. user jdoe with 4821 gives jdoe4821.
                var randomNumber = exchange.GenRanNum();
                var objbl = new DomainBusinessLayer();
                var objdom = objbl.GetDomain(domainId);
                domain = objdom.DomainName;
                var objmail = new Mailbox();
                objmail.MailboxId = mailboxId;
                // Reloads the stored mailbox to get its address and decrypted password; if it is
                // missing, GetMailbox returns null and the next lines throw into the catch, which
                // logs the error.
                objmail = GetMailbox(objmail);
                mailboxAddress = objmail.MailboxAddress;
                string adminUser = objdom.TargetExchangeUserName;
                string adminPass = objdom.TargetExchangePassword;
                MailAddress email = new MailAddress(objmail.MailboxAddress);
                string UserName = email.User;
                string HostName = email.Host;
                string Password = objmail.MailboxPassword;
                string OUPath = objdom.TargetExchangeOuPath;
                var adminSecursePasswd = _securePassword.GetSecurePasswordString(adminPass);
                // The remote Exchange PowerShell endpoint on TargetServer, reached over HTTPS with
                // Basic authentication using the domain's admin credentials.
                string ExchangeURL = "https://" + objdom.TargetServer + "/PowerShell";
                var AdminCredentials = new PSCredential(adminUser, adminSecursePasswd);
                var ExchangeSessionConnectionInfo = new WSManConnectionInfo(new Uri(ExchangeURL), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", AdminCredentials);
                ExchangeSessionConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                runspace = RunspaceFactory.CreateRunspace(ExchangeSessionConnectionInfo);
                // The password is copied character by character into a SecureString, the form the
                // Password parameter is given in; a null stored password throws here and is logged
                // by the catch.
                SecureString password = new SecureString();
                foreach (char x in Password)
                {
                    password.AppendChar(x);
                }
                Command newMailboxCommand = new Command("New-Mailbox");
                newMailboxCommand.Parameters.Add("PrimarySmtpAddress", UserName + "@" + HostName);

                // The alias joins user and host with an underscore, e.g. jdoe_example.com, while
                // Name and UserPrincipalName use the full address.
                newMailboxCommand.Parameters.Add("Alias", UserName + "_" + HostName);
                newMailboxCommand.Parameters.Add("Name", UserName + "@" + HostName);
                newMailboxCommand.Parameters.Add("UserPrincipalName", UserName + "@" + HostName);
                newMailboxCommand.Parameters.Add("OrganizationalUnit", OUPath);
                newMailboxCommand.Parameters.Add("SamAccountName", UserName + randomNumber);
                newMailboxCommand.Parameters.Add("FirstName", firstName);
                newMailboxCommand.Parameters.Add("LastName", lastName);
                newMailboxCommand.Parameters.Add("Password", password);
                newMailboxCommand.Parameters.Add("ResetPasswordOnNextLogon", false);
                // Opening the runspace contacts the server, so connection and authentication
                // failures surface here.
                runspace.Open();
                Pipeline pipeLine = runspace.CreatePipeline();
                pipeLine.Commands.Add(newMailboxCommand);
                // Invoke runs New-Mailbox remotely and returns its output objects.
                System.Collections.ObjectModel.Collection<PSObject> psObjectCol = pipeLine.Invoke();
                bool status = false;
                // Success is judged by New-Mailbox returning at least one object; an empty result
                // counts as failure, and its errors are collected below.
                if (psObjectCol.Count > 0)
                {
                    objmail.TargetMailbox = "True";
                    AddUpdate(objmail);
                    status = true;
                }
                else
                {
                    // collect the pipeline errors
                    string exchErr = "";
                    if (pipeLine.Error != null && pipeLine.Error.Count > 0)
                    {
                        // Each Read removes an error from the stream, so the loop ends once every
                        // error has been appended.
                        while (pipeLine.Error.Count > 0)
                        {
                            exchErr += pipeLine.Error.Read().ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(exchErr))
                        _errorLogBusinessLayer.AddErrorLog("Target Error", "CreateTargetMailbox", domain, "MailboxAddress= " + mailboxAddress + " : " + exchErr);
                    status = false;
                }
                // Disposed on both the success and failure paths; the catch disposes only the
                // runspace, since the pipeline may not exist yet.
                pipeLine.Dispose();
                pipeLine = null;
                runspace.Dispose();
                return status;
            }
            catch (Exception ex)
            {
                runspace?.Dispose();
                _errorLogBusinessLayer.AddErrorLog("Target Error", "CreateTargetMailbox", domain, "MailboxAddress= " + mailboxAddress + " : " + ex.Message);
                return false;
            }
        }

        public bool SendEmailNotification(string address, string projectGuid = "")
        {
            try
            {
                #region Get MigratorConfiguration Setting
                // Section 1 holds the SMTP settings in OrderBy order: server, port, SSL flag,
                // sender address and encrypted sender password. With fewer than five rows the
                // indexing throws and the method returns false.
                List<Config> objConfig = EmailNotification(1);
                SMTPSettings objSetting = new SMTPSettings();
                objSetting.SMTPserver = objConfig[0].Value;
                objSetting.SMTPport = objConfig[1].Value;
                objSetting.UseSSL = objConfig[2].Value;
                objSetting.EmailAddress = objConfig[3].Value;
                objSetting.EmailPassword = objConfig[4].Value;
                objSetting.EmailPassword = string.IsNullOrEmpty(objSetting.EmailPassword) ? null : _securePassword.Decrypt(objSetting.EmailPassword);
                #endregion
                _setting.UpdateAppUrl();
                string emailText = EmailText(2).Value;
                emailText = emailText.Replace("@mailbox", address);
                var request = HttpContext.Current.Request;
                var baseUrl = request.Url.GetLeftPart(UriPartial.Authority);
                if (!string.IsNullOrWhiteSpace(projectGuid))
                {
                    // With a project, the link becomes baseUrl/Home/Login/ followed by the
                    // projectGuid.
                    emailText = emailText.Replace("@url", baseUrl + "/Home/Login/" + projectGuid);
                }
                else
                {
                    emailText = emailText.Replace("@url", baseUrl);
                }
                var mail = new MailMessage();

                string Email = objSetting.EmailAddress;
                string Pass = objSetting.EmailPassword;
                string _smtpHost = objSetting.SMTPserver;
                string _smtpPort = objSetting.SMTPport;

                // UseSSL holds "True" or "False"; Convert.ToBoolean throws on any other text,
                // which also ends in false.
                if (Convert.ToBoolean(objSetting.UseSSL))
                {
                    // Both settings are global to ServicePointManager, so they also apply to later
                    // HTTPS connections made in the same application domain, not only to this
                    // send.
                    ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    var smtp = new SmtpClient(_smtpHost);
                    var SMTPUserInfo = new NetworkCredential(Email, Pass);

                    mail.From = new MailAddress(Email);
                    mail.To.Add(address);
                    mail.Subject = "Mail Data Migrator";
                    mail.Body = emailText;

                    // A non-numeric port throws here, inside the outer try.
                    smtp.Port = Convert.ToInt32(_smtpPort);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = SMTPUserInfo;
                    smtp.EnableSsl = true;
                    try
                    {
                        smtp.Send(mail);
                        return true;
                    }
                    catch (Exception emailException)
                    {
                        // handle exception gracefully; the mail is not sent again without SSL, which would send the
                        // account's password and the mail in clear
                        _exceptionBusinessLayer.AddExceptionLog("MailboxBusinessLayer", "SendEmailNotification", "NIL", emailException.ToString());
                        return false;
                    }
                }
                else
                {
                    // The non-SSL branch builds the same message and credentials but sends them
                    // with EnableSsl false.
                    var smtp = new SmtpClient(_smtpHost);
                    var SMTPUserInfo = new NetworkCredential(Email, Pass);

                    mail.From = new MailAddress(Email);
                    mail.To.Add(address);
                    mail.Subject = "Mail Data Migrator";
                    mail.Body = emailText;
                    smtp.Port = Convert.ToInt32(_smtpPort);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = SMTPUserInfo;
                    smtp.EnableSsl = false;
                    try
                    {
                        smtp.Send(mail);
                        return true;
                    }
                    catch (Exception emailException)
                    {
                        // handle exception gracefully
                        _exceptionBusinessLayer.AddExceptionLog("MailboxBusinessLayer", "SendEmailNotification", "NIL", emailException.ToString());
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // handle exception gracefully
                _exceptionBusinessLayer.AddExceptionLog("MailboxBusinessLayer", "SendEmailNotification", "NIL", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Certificate check used for SMTP over SSL: the server certificate is accepted only when
        /// the framework reported no policy errors, so a name mismatch or an untrusted chain fails
        /// the send.
        /// </summary>
        private bool RemoteServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Changes a mailbox's password on the target Exchange server with Set-Mailbox over a
        /// direct remote runspace, then stores the new password with StateId 2. Returns false when
        /// Set-Mailbox returns no objects or anything throws.
        /// </summary>
        public bool ChangeTargetPassword(int domainId, int mailboxId, string OldPassword, string NewPassword)
        {
            try
            {
                var objbl = new DomainBusinessLayer();
                var objdom = objbl.GetDomain(domainId);
                // If the mailbox is missing this is null, and reading its address below throws,
                // which ends in false.
                var objMailbox = GetMailbox(new Mailbox() { MailboxId = mailboxId });

                string adminUser = objdom.TargetExchangeUserName;
                string adminPass = objdom.TargetExchangePassword;
                var adminSecursePasswd = _securePassword.GetSecurePasswordString(adminPass);

                MailAddress email = new MailAddress(objMailbox.MailboxAddress);
                string UserName = email.User;
                string HostName = email.Host;
                var newSecursePasswd = _securePassword.GetSecurePasswordString(NewPassword);
                var oldSecursePasswd = _securePassword.GetSecurePasswordString(OldPassword);
                string ExchangeURL = "https://" + objdom.TargetServer + "/PowerShell";

                var AdminCredentials = new PSCredential(adminUser, adminSecursePasswd);
                var ExchangeSessionConnectionInfo = new WSManConnectionInfo(new Uri(ExchangeURL), "http://schemas.microsoft.com/powershell/Microsoft.Exchange", AdminCredentials);
                ExchangeSessionConnectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;

                //Prepare session
                using (Runspace runspace = RunspaceFactory.CreateRunspace(ExchangeSessionConnectionInfo))
                {
                    //Create the command that we need to PowerShell

                    Command setMailboxCommand = new Command("Set-Mailbox");
                    setMailboxCommand.Parameters.Add("Identity", UserName + "@" + HostName);
                    setMailboxCommand.Parameters.Add("OldPassword", oldSecursePasswd);
                    setMailboxCommand.Parameters.Add("NewPassword", newSecursePasswd);
                    setMailboxCommand.Parameters.Add("ResetPasswordOnNextLogon", false);
                    //Prepare PowerShell
                    runspace.Open();

                    Pipeline pipeLine = runspace.CreatePipeline();

                    pipeLine.Commands.Add(setMailboxCommand);
                    //Execute command & Get results
                    System.Collections.ObjectModel.Collection<PSObject> psObjectCol = pipeLine.Invoke();

                    // Success requires Set-Mailbox to return at least one object; with an empty
                    // result the stored password is left unchanged.
                    if (psObjectCol.Count > 0)
                    {
                        objMailbox.StateId = 2;
                        objMailbox.MailboxPassword = NewPassword;
                        AddUpdate(objMailbox);
                        return true;
                    }

                    return false;

                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the same password change as ChangeTargetPassword, but through a local runspace
        /// that opens a remote session with New-PSSession, imports its commands and then runs
        /// Set-Mailbox locally. Each step's error stream is checked, and the method returns false
        /// at the first error. The mailbox is saved with the new password and StateId 2 only after
        /// Set-Mailbox reports no errors.
        /// </summary>
        public bool TargetExchangeMailboxChangePassword(int domainId, int mailboxId, string OldPassword, string NewPassword)
        {
            bool returnValue = false;

            var objbl = new DomainBusinessLayer();
            var objdom = objbl.GetDomain(domainId);
            // These lookups run before the try, so a missing domain or mailbox throws to the
            // caller instead of returning false.
            var objMailbox = GetMailbox(new Mailbox() { MailboxId = mailboxId });

            MailAddress email = new MailAddress(objMailbox.MailboxAddress);
            string UserName = email.User;
            string HostName = email.Host;
            var newSecursePasswd = _securePassword.GetSecurePasswordString(NewPassword);
            var oldSecursePasswd = _securePassword.GetSecurePasswordString(OldPassword);

            string targetServer = objdom.TargetServer;
            string adminUser = objdom.TargetExchangeUserName;
            string adminPass = objdom.TargetExchangePassword;

            string errorMessage = null;
            //URL of the Remote Exchange Management Shell
            Uri serverURL = new Uri(string.Format("https://{0}/PowerShell", targetServer));

            var adminSecursePasswd = _securePassword.GetSecurePasswordString(adminPass);
            var credentials = new PSCredential(adminUser, adminSecursePasswd);

            //generating new Runspace
            Runspace runspace = null;
            PowerShell ps = null;
            try
            {
                InitialSessionState state = InitialSessionState.CreateDefault();

                // The local runspace uses an AuthorizationManager created with this shell id
                // instead of the default one from CreateDefault.
                state.AuthorizationManager = new AuthorizationManager("MyShellId");

                runspace = RunspaceFactory.CreateRunspace(state);

                runspace.Open();

                ps = PowerShell.Create();

                ps.Runspace = runspace;

                //Open new remote Session, and assign it to a predefined var
                PSCommand psNewSession = new PSCommand();
                psNewSession.AddCommand("New-PSSession");
                psNewSession.AddParameter("ConfigurationName", "Microsoft.Exchange");
                psNewSession.AddParameter("ConnectionUri", serverURL);
                psNewSession.AddParameter("Credential", credentials);
                psNewSession.AddParameter("Authentication", "Basic");
                // AllowRedirection lets the session follow a redirect from the endpoint;
                // SessionOption passes a PSSessionOption with default values.
                psNewSession.AddParameter("AllowRedirection", true);

                var pSessionOption = new System.Management.Automation.Remoting.PSSessionOption();
                psNewSession.AddParameter("SessionOption", pSessionOption);
                
                ps.Commands = psNewSession;

                PSObject RunspaceAssignement = new PSObject();
                // The last object returned by New-PSSession, the session itself, is kept for the
                // assignment in the next step.
                foreach (PSObject result in ps.Invoke())
                    RunspaceAssignement = result;

                //PSError
                if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                {
                    foreach (var error in ps.Streams.Error)
                        errorMessage += string.Format("The following Error happen when opening the remote Runspace: {0} | InnerException: {1}", error.Exception, error.Exception.InnerException);
                    //stop exectution, if any error there's no point on going any further
                    return returnValue;
                }

                //Assign the RemoteSession object to a variable
                PSCommand psAssignRemoteSession = new PSCommand();
                // Stores the session in the runspace variable ra, which the Import-PSSession
                // script reads as $ra in the next step; the two names must match.
                psAssignRemoteSession.AddCommand("Set-Variable");
                psAssignRemoteSession.AddParameter("Name", "ra");
                psAssignRemoteSession.AddParameter("Value", RunspaceAssignement);
                ps.Commands = psAssignRemoteSession;

                //Invoke the assignment, in order to keep the variable between the "hops", the runspace must be the pipeline
                ps.Runspace = runspace;
                ps.Invoke();

                //PSError
                if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                {
                    foreach (var error in ps.Streams.Error)
                        errorMessage += string.Format("The following Error happen when opening the remote Runspace: {0} | InnerException: {1}", error.Exception, error.Exception.InnerException);
                    //stop exectution, if any error there's no point on going any further
                    return returnValue;
                }

                //Import remote session which has been predefined.
                PSCommand psImportSession = new PSCommand();
                // Importing the session makes the remote Exchange cmdlets, including Set-Mailbox,
                // callable in the local runspace.
                psImportSession.AddScript("Import-PSSession  -Session $ra");
                ps.Commands = psImportSession;

                ps.Runspace = runspace;
                ps.Invoke();

                //PSError
                if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                {
                    foreach (var error in ps.Streams.Error)
                        errorMessage += string.Format("The following Error happen when opening the remote Runspace: {0} | InnerException: {1}", error.Exception, error.Exception.InnerException);
                    //stop exectution, if any error there's no point on going any further
                    return returnValue;
                }

                ps.Commands.Clear();

                Command setMailboxCommand = new Command("Set-Mailbox");
                setMailboxCommand.Parameters.Add("Identity", UserName + "@" + HostName);
                setMailboxCommand.Parameters.Add("OldPassword", oldSecursePasswd);
                setMailboxCommand.Parameters.Add("NewPassword", newSecursePasswd);
                setMailboxCommand.Parameters.Add("ResetPasswordOnNextLogon", false);
                // Set-Mailbox runs through a pipeline on the same local runspace, which is where
                // the imported command exists.
                Pipeline pipeLine = runspace.CreatePipeline();
                pipeLine.Commands.Add(setMailboxCommand);
                //Execute command
                pipeLine.Invoke();

                //Errors such as a wrong old password don't stop the command: the password is unchanged
                if (pipeLine.Error.Count > 0)
                {
                    return returnValue;
                }

                // Reached only when Set-Mailbox left no errors; AddUpdate encrypts and saves the
                // new password.
                objMailbox.StateId = 2;
                objMailbox.MailboxPassword = NewPassword;
                AddUpdate(objMailbox);
                returnValue = true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                returnValue = false;
            }
            finally
            {
                //closing the local runspace also closes the remote session opened in it
                ps?.Dispose();
                runspace?.Dispose();
            }

            return returnValue;
        }

        /// <summary>
        /// Reads a CSV of address,password lines and returns the entries that could be added for
        /// this domain, without saving anything. An address must contain the domain name, match the
        /// email pattern and not already be stored. Entries with a password are marked for target
        /// creation and those without for notification. No more entries are returned than the
        /// remaining licence allowance.
        /// </summary>
        public List<ExchangeFile> ParseExchangeFile(string path, int domainId)
        {
            var ObjDomainBusinessLayer = new DomainBusinessLayer();
            var objdomain = ObjDomainBusinessLayer.GetDomain(domainId);
            List<ExchangeFile> model = new List<ExchangeFile>();
            object factoryInst = new ElvoTra.Licensing();
            ElvoTra.Licensing objLcLicensing = (ElvoTra.Licensing)factoryInst;
            short res = objLcLicensing.CheckLicenseKey(new LicenseBusinessLayer().GetServerGuid());
            // The allowance is the licensed user count minus the mailboxes counted by Count().
            // With 50 licensed and 47 counted, at most 3 entries are returned; with none left, the
            // loop stops at the first line.
            int migrationLimit = objLcLicensing.MigrationUsers - Count();
            int mboxCount = 0;
            using (System.IO.StreamReader file = new System.IO.StreamReader(path))
            {
                string line = "";
                while ((line = file.ReadLine()) != null)
                {
                    if (mboxCount >= migrationLimit)
                    {
                        break;
                    }
                    ExchangeFile objfile = new ExchangeFile();
                    // Empty lines produce nothing and do not use up the allowance.
                    if (line != "")
                    {
                        // a line with fewer fields reads the missing ones as empty
                        string[] words = (line + ",,,").Split(',');

                        // Skips a header row such as MailboxAddress,MailboxPassword, or any row
                        // whose first two fields contain those words.
                        if (words[0].Contains("MailboxAddress") || words[1].Contains("MailboxPassword"))
                        {
                            continue;
                        }

                        Regex regex = new Regex(@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
                        if (words[0].Contains(objdomain.DomainName) & regex.IsMatch(words[0]) && !string.IsNullOrEmpty(words[1]))
                        {
                            objfile.Address = words[0];
                            objfile.Password = words[1];
                            var objMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                            // An entry is valid only when GetMailbox finds no live mailbox with
                            // that address, and only valid entries use up the allowance.
                            objfile.IsValid = objMailbox == null || objMailbox == new Mailbox() ? true : false;
                            if (objfile.IsValid) mboxCount++;
                            objfile.IsCreation = true;
                            objfile.IsNotification = false;
                        }
                        else if (words[0].Contains(objdomain.DomainName) & regex.IsMatch(words[0]) && string.IsNullOrWhiteSpace(words[1]))
                        {
                            // Reached only for an empty password, because a whitespace-only
                            // password is non-empty and already took the previous branch; the
                            // entry is marked for notification instead of creation.
                            objfile.Address = words[0];
                            objfile.Password = words[1];
                            var objMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                            objfile.IsValid = objMailbox == null || objMailbox == new Mailbox() ? true : false;
                            if (objfile.IsValid) mboxCount++;
                            objfile.IsCreation = false;
                            objfile.IsNotification = true;
                        }
                        else
                        {
                            // Entries that fail the checks are built but then dropped, since only
                            // valid entries are added to the result.
                            objfile.Address = words[0];
                            objfile.Password = words[1];
                            objfile.IsValid = false;
                            objfile.IsCreation = false;
                            objfile.IsNotification = false;
                        }
                        if (objfile.IsValid)
                        {
                            model.Add(objfile);
                        }
                    }
                }
                return model;
            }
        }

        /// <summary>
        /// Performs the import that ParseExchangeFile previews: each new valid address is inserted
        /// with StateId 1, and the uploaded file is then deleted. With a password the mailbox is
        /// saved for target creation with SendNotification "True"; without one it gets Creation
        /// false and SendNotification "False". Any exception returns false and leaves the file in
        /// place.
        /// </summary>
        public bool SaveExchangeFile(string path, int domainId)
        {
            try
            {
                var objbl = new DomainBusinessLayer();
                var objdom = objbl.GetDomain(domainId);
                object factoryInst = new ElvoTra.Licensing();
                ElvoTra.Licensing objLcLicensing = (ElvoTra.Licensing)factoryInst;
                short res = objLcLicensing.CheckLicenseKey(new LicenseBusinessLayer().GetServerGuid());
                // Same allowance as in ParseExchangeFile, counted here against mailboxes actually
                // inserted.
                int migrationLimit = objLcLicensing.MigrationUsers - Count();
                int mboxCount = 0;
                using (System.IO.StreamReader file = new System.IO.StreamReader(path))
                {
                    string line = "";
                    while ((line = file.ReadLine()) != null)
                    {
                        if (mboxCount >= migrationLimit)
                        {
                            break;
                        }
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }
                        ExchangeFile objfile = new ExchangeFile();
                        // a line with fewer fields reads the missing ones as empty
                        string[] words = (line + ",,,").Split(',');

                        if (words[0].Contains("MailboxAddress") || words[1].Contains("MailboxPassword"))
                        {
                            continue;
                        }

                        Regex regex = new Regex(@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
                        if (words[0].Contains(objdom.DomainName) & regex.IsMatch(words[0]) && !string.IsNullOrEmpty(words[1]))
                        {
                            var objMailbox = new Mailbox();
                            var existingMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                            // Addresses that already exist are skipped and do not use up the
                            // allowance.
                            if (existingMailbox == null || existingMailbox == new Mailbox())
                            {
                                objMailbox.MailboxAddress = words[0];
                                // MailboxId is 0 on this new object, so AddUpdate inserts a row
                                // and encrypts this password on the way.
                                objMailbox.MailboxPassword = objfile.Password = words[1];
                                objMailbox.Creation = true;
                                objMailbox.StateId = 1;
                                objMailbox.SendNotification = "True";
                                objMailbox.TargetMailbox = "False";
                                objMailbox.DomainId = objdom.DomainId;
                                AddUpdate(objMailbox);
                                mboxCount++;
                            }
                        }
                        else if (words[0].Contains(objdom.DomainName) & regex.IsMatch(words[0]) && string.IsNullOrWhiteSpace(words[1]))
                        {
                            var objMailbox = new Mailbox();
                            var existingMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                            if (existingMailbox == null || existingMailbox == new Mailbox())
                            {
                                objMailbox.MailboxAddress = words[0];
                                objMailbox.Creation = false;
                                objMailbox.StateId = 1;
                                objMailbox.SendNotification = "False";
                                objMailbox.TargetMailbox = "False";
                                objMailbox.DomainId = objdom.DomainId;
                                AddUpdate(objMailbox);
                                mboxCount++;
                            }
                        }
                    }
                }
                // The file is deleted only after every line is processed; an exception above skips
                // this and returns false.
                System.IO.File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Previews a four-column CSV (source address, source password, target address, target
        /// password) and returns the importable rows without saving. A row with all four fields
        /// needs a valid source address that is not stored yet and a target address matching the
        /// email pattern. A row with a valid source address but a missing field is accepted as a
        /// notification entry, with its target counted as valid.
        /// </summary>
        public List<Office365File> ParseOfficeFile(string path, int domainId)
        {
            var ObjDomainBusinessLayer = new DomainBusinessLayer();
            var objdomain = ObjDomainBusinessLayer.GetDomain(domainId);
            List<Office365File> model = new List<Office365File>();
            object factoryInst = new ElvoTra.Licensing();
            ElvoTra.Licensing objLcLicensing = (ElvoTra.Licensing)factoryInst;
            short res = objLcLicensing.CheckLicenseKey(new LicenseBusinessLayer().GetServerGuid());
            // The allowance is used up only by rows accepted on both the source and the target
            // side.
            int migrationLimit = objLcLicensing.MigrationUsers - Count();
            int mboxCount = 0;
            using (System.IO.StreamReader file = new System.IO.StreamReader(path))
            {
                string line = "";
                while ((line = file.ReadLine()) != null)
                {
                    if (mboxCount >= migrationLimit)
                    {
                        break;
                    }
                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }
                    Office365File objfile = new Office365File();
                    // a line with fewer fields reads the missing ones as empty
                    string[] words = (line + ",,,").Split(',');

                    // A header row is skipped when any field contains its column name, e.g.
                    // SourceAddress,SourcePassword,TargetAddress,TargetPassword.
                    if (words[0].Contains("SourceAddress") || words[1].Contains("SourcePassword") || words[2].Contains("TargetAddress") || words[3].Contains("TargetPassword"))
                    {
                        continue;
                    }

                    Regex regex = new Regex(@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
                    // All four fields present: the source address must match the pattern, and the
                    // target address is checked against the same pattern just below.
                    if (!string.IsNullOrEmpty(words[0]) & regex.IsMatch(words[0]) && !string.IsNullOrEmpty(words[1]) && !string.IsNullOrEmpty(words[2]) && !string.IsNullOrEmpty(words[3]))
                    {
                        bool isOfficeEmail = Regex.IsMatch(words[2], @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
                        objfile.SourceAddress = words[0];
                        objfile.SourcePassword = words[1];
                        objfile.TargetAddress = words[2];
                        objfile.TargetPassword = words[3];
                        var objMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                        objfile.IsValidSource = objMailbox == null || objMailbox == new Mailbox() ? true : false;
                        objfile.IsValidTarget = isOfficeEmail;
                        objfile.IsNotification = false;
                        if (objfile.IsValidSource && objfile.IsValidTarget)
                        {
                            mboxCount++;
                        }
                    }
                    else if (!string.IsNullOrEmpty(words[0]) & regex.IsMatch(words[0]))
                    {
                        objfile.SourceAddress = words[0];
                        objfile.SourcePassword = words[1];
                        objfile.TargetAddress = words[2];
                        objfile.TargetPassword = words[3];
                        var objMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                        objfile.IsValidSource = objMailbox == null || objMailbox == new Mailbox() ? true : false;
                        objfile.IsValidTarget = true;
                        objfile.IsNotification = true;
                        if (objfile.IsValidSource && objfile.IsValidTarget)
                        {
                            mboxCount++;
                        }
                    }
                    else
                    {
                        // An invalid source address marks both sides invalid, so the row is not
                        // returned.
                        objfile.SourceAddress = words[0];
                        objfile.SourcePassword = words[1];
                        objfile.TargetAddress = words[2];
                        objfile.TargetPassword = words[3];
                        objfile.IsValidSource = false;
                        objfile.IsValidTarget = false;
                        objfile.IsNotification = false;
                    }
                    if (objfile.IsValidSource && objfile.IsValidTarget)
                    {
                        model.Add(objfile);
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Checks that address and password can log in to the domain's source server, or to its
        /// target server when isSourceMailbox is false, over IMAP or EWS according to the domain's
        /// MigrationType. Returns true on a successful login and false on any failure or for any
        /// other migration type.
        /// </summary>
        public bool VerifyMailbox(string address, string password, int domainId, bool isSourceMailbox = true)
        {
            // The domain is read outside the try; a null result throws inside the switch and gives
            // false.
            var ObjDomainBusinessLayer = new DomainBusinessLayer();
            var objdomain = ObjDomainBusinessLayer.GetDomain(domainId);
            try
            {
                switch (objdomain.MigrationType)
                {
                    case MigrationType.IMAP:
                        // Constructing the IMAP client with credentials connects and logs in, so
                        // bad credentials or an unreachable server throw and end in false. SSL is
                        // used when the port type field reads "TRUE" in any letter case.
                        S22.Imap.ImapClient client = isSourceMailbox ?
                            new S22.Imap.ImapClient(objdomain.SourceServer, Convert.ToInt32(objdomain.SourceServerPort), address, password, S22.Imap.AuthMethod.Login, objdomain.SourceServerPortType.ToUpper() == "TRUE" ? true : false)
                            :
                            new S22.Imap.ImapClient(objdomain.TargetServer, Convert.ToInt32(objdomain.TargetServerPort), address, password, S22.Imap.AuthMethod.Login, objdomain.TargetServerPortType.ToUpper() == "TRUE" ? true : false);

                        client.Logout();
                        return true;
                    case MigrationType.EWS:
                        {
                            var service = _ewsHelper.GetExchangeService(new ExchangeServiceModel
                            {
                                MailboxAddress = address,
                                MailboxPassword = password,
                                DomainDetails = objdomain,
                                EWSUrl = isSourceMailbox ? objdomain.SourceEWSurl : objdomain.TargetEWSurl,
                                IsSource = isSourceMailbox
                            });
                            // A null service means the EWS helper could not connect; control then
                            // breaks out of the switch and returns false.
                            if (service != null)
                            {
                                return true;
                            }
                        }
                        break;
                    default:
                        // Other migration types throw, and the empty catch turns that into false.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Imports the four-column CSV for real. Each new source address with a valid target
        /// address has both logins verified and is saved with TargetMailbox "True". Rows with only
        /// a valid source address are saved after a notification email is sent. The loop stops once
        /// the licence allowance is used up, and any exception returns false.
        /// </summary>
        public bool SaveOfficeFile(string path, int domainId)
        {
            try
            {
                var ObjDomainBusinessLayer = new DomainBusinessLayer();
                var objdomain = ObjDomainBusinessLayer.GetDomain(domainId);
                object factoryInst = new ElvoTra.Licensing();
                ElvoTra.Licensing objLcLicensing = (ElvoTra.Licensing)factoryInst;
                short res = objLcLicensing.CheckLicenseKey(new LicenseBusinessLayer().GetServerGuid());
                // Here the allowance is used up by each mailbox inserted.
                int migrationLimit = objLcLicensing.MigrationUsers - Count();
                int mboxCount = 0;
                using (System.IO.StreamReader file = new System.IO.StreamReader(path))
                {
                    string line = "";
                    while ((line = file.ReadLine()) != null)
                    {
                        if (mboxCount >= migrationLimit)
                        {
                            break;
                        }
                        if (string.IsNullOrEmpty(line))
                        {
                            continue;
                        }

                        // a line with fewer fields reads the missing ones as empty
                        string[] words = (line + ",,,").Split(',');

                        if (words[0].Contains("SourceAddress") || words[1].Contains("SourcePassword") || words[2].Contains("TargetAddress") || words[3].Contains("TargetPassword"))
                        {
                            continue;
                        }

                        Regex regex = new Regex(@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
                        if (!string.IsNullOrEmpty(words[0]) & regex.IsMatch(words[0]) && !string.IsNullOrEmpty(words[1]) && !string.IsNullOrEmpty(words[2]) && !string.IsNullOrEmpty(words[3]))
                        {
                            bool isOfficeEmail = Regex.IsMatch(words[2], @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", RegexOptions.IgnoreCase);
                            var existingMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                            if ((existingMailbox == null || existingMailbox == new Mailbox()) & isOfficeEmail)
                            {
                                var objmail = new Mailbox()
                                {
                                    MailboxAddress = words[0],
                                    MailboxPassword = words[1],
                                    Office365MailboxAddress = words[2],
                                    Office365MailboxPassword = words[3]
                                };
                                // First case: source and target logins both succeed, so the
                                // mailbox gets StateId 2 and no notification.
                                if (VerifyMailbox(objmail.MailboxAddress, objmail.MailboxPassword, objdomain.DomainId))
                                {
                                    if (VerifyMailbox(objmail.Office365MailboxAddress, objmail.Office365MailboxPassword, objdomain.DomainId, false))
                                    {
                                        objmail.StateId = 2;
                                        objmail.SendNotification = "False";
                                    }
                                }

                                // Second case: the source login succeeds but the target login
                                // fails, so the owner is emailed and the mailbox saved with
                                // StateId 1; SendNotification records whether the email went out.
                                if (VerifyMailbox(objmail.MailboxAddress, objmail.MailboxPassword, objdomain.DomainId))
                                {
                                    if (!VerifyMailbox(objmail.Office365MailboxAddress, objmail.Office365MailboxPassword, objdomain.DomainId, false))
                                    {
                                        objmail.SendNotification = SendEmailNotification(objmail.MailboxAddress) ? "True" : "False";
                                        objmail.StateId = 1;
                                    }
                                }

                                // Third case: the source login fails, so the owner is emailed and
                                // StateId is 1. Each case logs in again, so one row can take up to
                                // five logins.
                                if (!VerifyMailbox(objmail.MailboxAddress, objmail.MailboxPassword, objdomain.DomainId))
                                {
                                    objmail.SendNotification = SendEmailNotification(objmail.MailboxAddress) ? "True" : "False";
                                    objmail.StateId = 1;
                                }

                                // Whatever case applied, a new row is inserted. AddUpdate
                                // lower-cases the target address and encrypts both passwords.
                                objmail.Creation = false;
                                objmail.DomainId = objdomain.DomainId;
                                objmail.TargetMailbox = "True";
                                AddUpdate(objmail);
                                mboxCount++;
                            }
                        }
                        else if (!string.IsNullOrEmpty(words[0]) & regex.IsMatch(words[0]))
                        {
                            var existingMailbox = GetMailbox(new Mailbox() { MailboxAddress = words[0] });
                            if (existingMailbox == null || existingMailbox == new Mailbox())
                            {
                                var objmail = new Mailbox()
                                {
                                    MailboxAddress = words[0],
                                    StateId = 1,
                                    SendNotification = "False",
                                    Creation = false,
                                    DomainId = objdomain.DomainId,
                                    TargetMailbox = "True"
                                };
                                // SendEmailNotification needs a current HTTP request to build its
                                // link, so outside one this row is saved with SendNotification
                                // "False".
                                objmail.SendNotification = SendEmailNotification(objmail.MailboxAddress) ? "True" : "False";
                                AddUpdate(objmail);
                                mboxCount++;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks a user's login against the source server and returns (accepted, MailboxId,
        /// DomainId, StateId, password changed). Unknown addresses, failed logins and unsupported
        /// migration types all give (false, 0, 0, 0, false).
        /// </summary>
        public Tuple<bool, int, int, int, bool> VerifyUserMailbox(string address, string password)
        {
            var objmail = new Mailbox() { MailboxAddress = address };
            objmail = GetMailbox(objmail);
            if (objmail != null)
            {
                var ObjDomainBusinessLayer = new DomainBusinessLayer();
                var objdomain = ObjDomainBusinessLayer.GetDomain(objmail.DomainId);
                try
                {
                    
                    switch (objdomain.MigrationType)
                    {
                        case MigrationType.IMAP:
                            {
                                S22.Imap.ImapClient client = new S22.Imap.ImapClient(objdomain.SourceServer, Convert.ToInt32(objdomain.SourceServerPort), objmail.MailboxAddress, password, S22.Imap.AuthMethod.Login, objdomain.SourceServerPortType.ToUpper() == "TRUE" ? true : false);
                                client.Logout();
                                // After an IMAP login, Item5 is true exactly when a stored
                                // password exists and differs from the given one, and Item1 is
                                // then false. For example, a null stored password and a successful
                                // login give (true, ids, state, false).
                                return objmail.MailboxPassword != password && objmail.MailboxPassword != null ? new Tuple<bool, int, int, int, bool>(false, objmail.MailboxId, objdomain.DomainId, objmail.StateId, true) : new Tuple<bool, int, int, int, bool>(true, objmail.MailboxId, objdomain.DomainId, objmail.StateId, false);
                            }
                        case MigrationType.EWS:
                            {
                                var service = _ewsHelper.GetExchangeService(new ExchangeServiceModel
                                {
                                    IsSource = true,
                                    EWSUrl = objdomain.SourceEWSurl,
                                    MailboxAddress = address,
                                    MailboxPassword = password
                                });
                                // For EWS a successful login still returns Item1 false, with the
                                // ids and state filled in, while a failed connection returns all
                                // zeros.
                                return service != null ?
                                    new Tuple<bool, int, int, int, bool>(false, objmail.MailboxId, objdomain.DomainId, objmail.StateId, false)
                                    :
                                    new Tuple<bool, int, int, int, bool>(false, 0, 0, 0, false);
                            }
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception)
                {
                    return new Tuple<bool, int, int, int, bool>(false, 0, 0, 0, false);
                }
            }
            else
            {
                return new Tuple<bool, int, int, int, bool>(false, 0, 0, 0, false);
            }
        }

        /// <summary>
        /// Works out how a user's login should proceed. The password is first checked against the
        /// source server; then the LoginCase is chosen from the domain's Is360 flag, whether a
        /// source password is stored, whether it equals the given one and whether the target
        /// mailbox exists. Mailboxes with StateId 4, unknown addresses and failed logins return
        /// with verified false.
        /// </summary>
        public MailboxLoginCase CheckMailboxLoginCase(string address, string password)
        {
            var model = new MailboxLoginCase();
            var mailbox = new Mailbox() { MailboxAddress = address };
            mailbox = GetMailbox(mailbox);

            if (mailbox != null && mailbox.StateId != 4)
            {
                bool Is360;

                var ObjDomainBusinessLayer = new DomainBusinessLayer();
                var objdomain = ObjDomainBusinessLayer.GetDomain(mailbox.DomainId);
                Is360 = objdomain.Is360;

                try
                {
                    switch (objdomain.MigrationType)
                        {
                            case MigrationType.IMAP:
                                {
                                    S22.Imap.ImapClient client = new S22.Imap.ImapClient(objdomain.SourceServer, Convert.ToInt32(objdomain.SourceServerPort), mailbox.MailboxAddress, password, S22.Imap.AuthMethod.Login, objdomain.SourceServerPortType.ToUpper() == "TRUE" ? true : false);
                                    client.Logout();
                                    model.verified = true;
                                }
                                break;
                            case MigrationType.EWS:
                                {
                                    var service = _ewsHelper.GetExchangeService(new ExchangeServiceModel
                                    {
                                        EWSUrl = objdomain.SourceEWSurl,
                                        IsSource = true,
                                        MailboxAddress = address,
                                        MailboxPassword = password
                                    });
                                    // With a null service, verified is not set here, and the login
                                    // case below is still chosen.
                                    if (service != null)
                                    {
                                        model.verified = true;
                                    }
                                }
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                    
                }
                catch (Exception)
                {
                    model.verified = false;
                    return model;
                }
                try
                {
                    //Office 365 Login
                    if (Is360)
                    {
                        // Office 365 domains always take this case, before any password
                        // comparison.
                        model.LoginCase = "Office365";
                        return model;
                    }
                    //Auto Creation Login
                    if (string.IsNullOrEmpty(mailbox.MailboxPassword))
                    {
                        // No stored source password is handled the same way as a changed password
                        // before the target exists.
                        model.LoginCase = "UpdateSourceCreateTarget";
                        return model;
                    }
                    //Change Password
                    if (!string.IsNullOrEmpty(mailbox.MailboxPassword) && mailbox.MailboxPassword != password && mailbox.TargetMailbox != "True")
                    {
                        model.LoginCase = "UpdateSourceCreateTarget";
                        return model;
                    }
                    //Normal Login
                    if (!string.IsNullOrEmpty(mailbox.MailboxPassword) && mailbox.MailboxPassword == password && mailbox.TargetMailbox != "True")
                    {
                        // The stored password matches and there is no target yet, so only the
                        // target needs creating.
                        model.LoginCase = "CreateTarget";
                        return model;
                    }
                    //Migration Login
                    if (!string.IsNullOrEmpty(mailbox.MailboxPassword) && mailbox.MailboxPassword == password && mailbox.TargetMailbox == "True")
                    {
                        // The password matches and the target exists, so nothing needs updating.
                        model.LoginCase = "Clear";
                        return model;
                    }
                    //Change Password during migration or after migration
                    if (!string.IsNullOrEmpty(mailbox.MailboxPassword) && mailbox.MailboxPassword != password && mailbox.TargetMailbox == "True")
                    {
                        // The password differs and the target exists, so both sides need the new
                        // password; e.g. stored "a", given "b" and TargetMailbox "True" land here.
                        model.LoginCase = "UpdateSourceUpdateTarget";
                        return model;
                    }

                    model.verified = false;
                    return model;
                }
                catch
                {
                    model.verified = false;
                    return model;
                }
            }
            else
            {
                model.verified = false;
                return model;
            }
        }

        /// <summary>
        /// Fetches the headers of each listed UID from one folder on the source IMAP server and
        /// returns subject, sender address, UID and date for each message. Blank UIDs are skipped,
        /// and messages the server does not return are left out. Any exception, including a
        /// non-numeric UID, returns null instead of a partial list.
        /// </summary>
        public List<MailboxMessage> GetMailboxesDetails(string address, string password, string domainId, string sourceFolder, List<string> mailboxesUids)
        {
            var mailBoxDetails = new List<MailboxMessage>();
            var objbl = new DomainBusinessLayer();
            var objdom = objbl.GetDomain(Convert.ToInt32(domainId));
            try
            {
                S22.Imap.ImapClient client = new S22.Imap.ImapClient(objdom.SourceServer, Convert.ToInt32(objdom.SourceServerPort), address, password, S22.Imap.AuthMethod.Login, objdom.SourceServerPortType.ToUpper() == "TRUE" ? true : false);
                foreach (var uid in mailboxesUids)
                {
                    if (string.IsNullOrWhiteSpace(uid))
                    {
                        continue;
                    }
                    uint mailUid = Convert.ToUInt32(uid);
                    var imapHeaders = string.Empty;
                    // HeadersOnly fetches no message body.
                    MailMessage message = client.GetMessage(mailUid, S22.Imap.FetchOptions.HeadersOnly, ref imapHeaders, false, sourceFolder);

                    if (message != null)
                    {
                        var mailboxMessage = new MailboxMessage();
                        mailboxMessage.Subject = message.Subject;
                        // A message without a From header throws here, and the whole call returns
                        // null.
                        mailboxMessage.From = message.From.Address;
                        mailboxMessage.UId = uid;
                        // The date is formatted as day-month-year, then time and zone; only the
                        // part before the first space, the day-month-year text, is kept.
                        string dateText = Convert.ToDateTime(S22.Imap.MailMessageExtension.Date(message)).ToString("dd-MMM-yyyy HH:mm:ss K");
                        try
                        {
                            string[] dateParts = dateText.Split(' ');
                            if (dateParts[0] != string.Empty)
                            {
                                mailboxMessage.Date = dateParts[0];
                            }
                        }
                        catch (Exception)
                        { }
                        mailBoxDetails.Add(mailboxMessage);
                    }
                }
                // Logout runs only on success; an exception returns null before reaching it.
                client.Logout();
                return mailBoxDetails;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies one message, identified by its UID in mailboxesUid, from the source folder to the
        /// target server, keeping its read state. It then removes that UID from the folder's failed
        /// list and adds one email and the message's size to the totals passed in. Returns false on
        /// any failure, in which case the failed list is left as it was.
        /// </summary>
        public bool MoveMailboxes(string domainId, int mailboxId, string sourceFolder, string mailboxesUid, int previousEmails, double previousSize)
        {
            var objbl = new DomainBusinessLayer();
            var objdom = objbl.GetDomain(Convert.ToInt32(domainId));
            var emailRecordBl = new EmailRecordBusinessLayer();
            // The folder's email record and the mailbox are read before the try, so failures in
            // these lookups reach the caller.
            var emailRecord = emailRecordBl.GetRecordByMailboxFolder(mailboxId, sourceFolder);
            var objMailbox = GetMailbox(new Mailbox() { MailboxId = mailboxId });
            try
            {
                // Office 365 domains log in to the target with the separate Office 365 address and
                // password; other domains reuse the source credentials.
                var targetMailbox = objdom.Is360 ? objMailbox.Office365MailboxAddress : objMailbox.MailboxAddress;
                var targetPassword = objdom.Is360 ? objMailbox.Office365MailboxPassword : objMailbox.MailboxPassword;
                S22.Imap.ImapClient sourceClient = new S22.Imap.ImapClient(objdom.SourceServer, Convert.ToInt32(objdom.SourceServerPort), objMailbox.MailboxAddress, objMailbox.MailboxPassword, S22.Imap.AuthMethod.Login, objdom.SourceServerPortType.ToUpper() == "TRUE" ? true : false);
                S22.Imap.ImapClient targetClient = new S22.Imap.ImapClient(objdom.TargetServer, Convert.ToInt32(objdom.TargetServerPort), targetMailbox, targetPassword, S22.Imap.AuthMethod.Login, objdom.TargetServerPortType.ToUpper() == "TRUE" ? true : false);

                uint mailUid = Convert.ToUInt32(mailboxesUid);
                var imapHeaders = string.Empty;
                MailMessage message = sourceClient.GetMessageEx(mailUid, out imapHeaders, false, sourceFolder);
                // The read state is found by searching the folder for Seen messages and checking
                // whether this UID is among them.
                var searchCondition = S22.Imap.SearchCondition.Seen();
                IEnumerable<uint> seenMails = sourceClient.Search(searchCondition, sourceFolder);
                bool isEmailRead = seenMails.Contains(mailUid);
                // INBOX keeps its name on the target, compared case-insensitively; other folders
                // get the domain's prefix, e.g. prefix Migrated/ and folder Sent give
                // Migrated/Sent.
                string targetFolder = sourceFolder.ToUpper() == "INBOX" ? sourceFolder : objdom.TargetFolderPrefix + sourceFolder;
                var MessageLen = 0;
                targetClient.StoreMessage(message, out MessageLen, imapHeaders, isEmailRead, targetFolder);

                // update record, failed email uids
                var uids = emailRecord.FailedEmailUIDs.Split(',').ToList();
                if (uids != null && uids.Count > 0)
                {
                    // List.Remove drops the first entry equal to this UID, and AddFailedUid writes
                    // the rest back.
                    uids.Remove(mailboxesUid);
                    // The size is converted from bytes to megabytes and rounded to four places: a
                    // 524288-byte message adds 0.5, so a previousSize of 10.5 becomes 11.
                    AddFailedUid(objMailbox.MailboxId, sourceFolder, uids, previousEmails + 1, Math.Round(previousSize + Math.Round(Convert.ToDouble(MessageLen) / 1024.0 / 1024.0, 4), 4));
                }

                targetClient.Logout();
                sourceClient.Logout();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion Custom Methods

        #region Additional Methods

        /// <summary>
        /// Builds MailboxView rows for one page from PagedListMailbox, with each mailbox's state
        /// name and its transfer progress as percentages.
        /// </summary>
        public IEnumerable<MailboxView> ListMailbox(string address, int domainid, int stateId, int page, int pageSize)
        {
            try
            {
                List<Mailbox> mailboxes = PagedListMailbox(address, domainid, stateId, page, pageSize);
                List<MailboxView> mailboxview = new List<MailboxView>();

                foreach (var item in mailboxes)
                {
                    // A new StateBusinessLayer is created for every mailbox to resolve its state
                    // name; any failure in the loop returns an empty list.
                    var objBL = new StateBusinessLayer();
                    MailboxView mailboxViewItem = new Models.MailboxView();
                    mailboxViewItem.MailboxId = item.MailboxId;
                    mailboxViewItem.MailboxAddress = item.MailboxAddress;
                    mailboxViewItem.StateName = objBL.GetState(item.StateId).StateName;
                    mailboxViewItem.IsStop = item.IsStop;

                    if (item.TransferredEmails != 0)
                    {
                        // Percentage of emails transferred: 45 of 60 gives 4500 / 60 = 75, so
                        // UnsentEmails is 25. When nothing has been transferred, the percentage
                        // stays at its default.
                        mailboxViewItem.TranferedEmails = (item.TransferredEmails * 100) / item.TotalEmails;
                    }
                    mailboxViewItem.UnsentEmails = 100 - mailboxViewItem.TranferedEmails;

                    mailboxViewItem.TranferedSize = item.TransferredSize;

                    mailboxview.Add(mailboxViewItem);
                }
                return mailboxview;
            }
            catch (Exception Ex)
            {
                _exceptionBusinessLayer.AddExceptionLog("MailboxBusinesslayer", "AddAuditlog", "NIL", Ex.ToString());
                return new List<MailboxView>();
            }
        }

        /// <summary>
        /// Finds the source folder named in the email record over EWS and returns its failed
        /// emails, or an empty FolderEmails when no folder has that path.
        /// </summary>
        public FolderEmails GetFailedEmailsEWS(EmailsRecords emailRecord, Mailbox mailbox)
        {
            var ObjDomainBusinessLayer = new DomainBusinessLayer();
            var objdomain = ObjDomainBusinessLayer.GetDomain(mailbox.DomainId);
            var service = _ewsHelper.GetExchangeService(new ExchangeServiceModel
            {
                MailboxAddress = mailbox.MailboxAddress,
                MailboxPassword = mailbox.MailboxPassword,
                EWSUrl = objdomain.SourceEWSurl,
                DomainDetails = objdomain,
                IsSource = true
            });
            var foldersPath = _ewsHelper.GetMailboxFolders(service, mailbox.MailboxAddress, "/");
            var data = foldersPath.FoldersPathInfo.Where(c => c.ActualPath == emailRecord.FolderName);
            if (!data.Any()) return new FolderEmails();
            // SingleOrDefault throws if two folders share the path. JsonPath holds the folder
            // chain as a JSON list whose last entry is the folder itself, and that entry's
            // FolderId is the one used.
            var folderObj = foldersPath.FoldersPathInfo.SingleOrDefault(c => c.ActualPath == emailRecord.FolderName)?.JsonPath;
            var folders = JsonConvert.DeserializeObject<List<FolderInfo>>(folderObj);
            var folderlastObj = folders.LastOrDefault();
            var folderId = folderlastObj?.FolderId;

            FolderId fldId = new FolderId(folderId);
            return _ewsHelper.GetFailedEmails(service, new FolderEmailParams() { TotalFailedEmails = emailRecord.TotalFailedEmails, FolderId = fldId });
        }

        /// <summary>
        /// Moves one failed item into the matching folder of the target mailbox over EWS. The
        /// folder is looked up by the record's path on the target service, and an empty
        /// MoveEmailResult comes back when it does not exist there.
        /// </summary>
        public MoveEmailResult MoveFailedEmailEWS(string emailUId, Mailbox mailbox, EmailsRecords emailRecord)
        {
            var ObjDomainBusinessLayer = new DomainBusinessLayer();
            var objdomain = ObjDomainBusinessLayer.GetDomain(mailbox.DomainId);
            // Office 365 domains use the stored Office 365 address and password for the target;
            // other domains reuse the source credentials.
            var targetMailbox = objdomain.Is360 ? mailbox.Office365MailboxAddress : mailbox.MailboxAddress;
            var targetPassword = objdomain.Is360 ? mailbox.Office365MailboxPassword : mailbox.MailboxPassword;
            var sourceService = _ewsHelper.GetExchangeService(new ExchangeServiceModel
            {
                MailboxAddress = mailbox.MailboxAddress,
                MailboxPassword = mailbox.MailboxPassword,
                IsSource = true,
                DomainDetails = objdomain,
                EWSUrl = objdomain.SourceEWSurl
            });
            var targetService = _ewsHelper.GetExchangeService(new ExchangeServiceModel
            {
                MailboxAddress = targetMailbox,
                MailboxPassword = targetPassword,
                DomainDetails = objdomain,
                EWSUrl = objdomain.TargetEWSurl
            });
            var foldersPath = _ewsHelper.GetMailboxFolders(targetService, targetMailbox, "/");
            var data = foldersPath.FoldersPathInfo.Any(c => c.ActualPath == emailRecord.FolderName);
            if (!data) return new MoveEmailResult();
            var folderObj = foldersPath.FoldersPathInfo.SingleOrDefault(c => c.ActualPath == emailRecord.FolderName)?.JsonPath;
            var folders = JsonConvert.DeserializeObject<List<FolderInfo>>(folderObj);
            var folderlastObj = folders.LastOrDefault();
            var folderId = folderlastObj?.FolderId;
            FolderId fldId = new FolderId(folderId);

            // A side with global admin enabled uses the domain-level EWS account instead of the
            // mailbox's own credentials; the move itself runs through the source service.
            var moveParams = new MoveEmailParams()
            {
                EmailId = emailUId,
                TargetFolderId = fldId,
                SourceEWSUrl = objdomain.SourceEWSurl,
                SourcePassword = objdomain.EnableSourceGlobalAdmin ? objdomain.EWSSourceServerPassword : mailbox.MailboxPassword,
                SourceUsername = objdomain.EnableSourceGlobalAdmin ? objdomain.EWSSourceServerEmail : mailbox.MailboxAddress,
                TargetEWSUrl = objdomain.TargetEWSurl,
                TargetUsername = objdomain.EnableTargetGlobalAdmin ? objdomain.EWSTargetServerEmail : targetMailbox,
                TargetPassword = objdomain.EnableTargetGlobalAdmin ? objdomain.EWSTargetServerPassword : targetPassword
            };
            return _ewsHelper.MoveEmail(sourceService, moveParams);
        }

        /// <summary>
        /// Marks one failed source item as ignored through the EWS helper, identifying the item by
        /// wrapping the UID string in an EWS ItemId.
        /// </summary>
        public StatusModel IgnoreEmailEWS(string emailUid, Mailbox mailbox)
        {
            var ObjDomainBusinessLayer = new DomainBusinessLayer();
            var objdomain = ObjDomainBusinessLayer.GetDomain(mailbox.DomainId);
            var sourceService = _ewsHelper.GetExchangeService(new ExchangeServiceModel
            {
                MailboxAddress = mailbox.MailboxAddress,
                MailboxPassword = mailbox.MailboxPassword,
                DomainDetails = objdomain,
                IsSource = true,
                EWSUrl = objdomain.SourceEWSurl
            });

            return _ewsHelper.IgnoreFailedEmail(sourceService, new IgnoreEmailParams
            {
                EmailId = new ItemId(emailUid)
            });
        }
        #endregion Additional Methods
    }
}
