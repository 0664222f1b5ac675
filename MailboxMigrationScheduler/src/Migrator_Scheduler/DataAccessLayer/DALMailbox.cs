/*
 * Reads and writes mailbox rows in a SQLite database: it lists mailboxes by domain or by an
 * excluded state, inserts or updates them, stores access tokens, reads configuration rows for
 * notification emails and adds up daily transfer statistics. Each method opens its own connection
 * from the shared connection string, runs one parameterised command (two for the statistics
 * method) and closes it again, so no connection state lasts between calls. Password columns go
 * through one SecurePassword instance: they are encrypted before they are written and decrypted as
 * they are read. Flags are kept as the text "True" or "False". A MailboxId of 0 marks a mailbox
 * not yet stored, so the write methods insert it; any other id updates the matching row unless
 * that row is marked deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

using Migrator_Scheduler.Helper;
using Migrator_Scheduler.Models;

using Migrator3.Models;
using Migrattion_Scheduler.Models;

namespace Migrator_Scheduler.DataAccessLayer
{
    /// <summary>
    /// Holds no state between calls apart from the connection string and the password helper, so
    /// one instance can serve any number of calls in sequence.
    /// </summary>
    internal class DALMailbox{
        #region Variable Declaraction
        /// <summary>
        /// This is read once when the object is built. The static NewConnection below is already
        /// set by then, because static fields are initialised before any instance field initializer
        /// runs, even though it is declared later.
        /// </summary>
        private readonly string _connectionString = NewConnection.GetConnectionString();
        private static readonly GetConnection NewConnection = new GetConnection();
        /// <summary>
        /// Every password parameter bound by the write methods goes through Encrypt here. Every
        /// non-empty password column read by the two list methods goes through Decrypt.
        /// </summary>
        private Security.SecurePassword _securePassword = new Security.SecurePassword();
        #endregion
        #region List Mailbox
        /// <summary>
        /// Returns every non-deleted mailbox of the given domain with all columns mapped, including
        /// decrypted passwords and both sets of tokens. A domain with no mailboxes gives an empty
        /// list. The list is filled completely before the reader and the connection close, so
        /// callers can enumerate it afterwards.
        /// </summary>
        public IEnumerable<Mailbox> ListMailbox(Domain domain){
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString)){
                SQLiteCommand sqlQuery = new SQLiteCommand(@"SELECT * FROM tblMailboxes WHERE DomainId = @DomainId AND IsDeleted = @IsDeleted", connection);
                sqlQuery.Parameters.AddWithValue("@DomainId", domain.DomainId);
                sqlQuery.Parameters.AddWithValue("@StateId", DBNull.Value);
                sqlQuery.Parameters.AddWithValue("@NotStateId", DBNull.Value);
                // IsDeleted is stored as text, so the filter compares against the string "False".
                // Rows holding anything else, NULL included, are left out.
                sqlQuery.Parameters.AddWithValue("@IsDeleted", "False");
                connection.Open();
                using (sqlQuery)
                {
                    using (SQLiteDataReader rdr = sqlQuery.ExecuteReader())
                    {
                        List<Mailbox> results = new List<Mailbox>();
                        while (rdr.Read())
                        {
                            Mailbox md = new Mailbox();
                            md.MailboxId = Convert.ToInt32(rdr["MailboxId"]);
                            md.DomainId = Convert.ToInt32(rdr["DomainId"]);
                            md.StateId = Convert.ToInt32(rdr["StateId"]);
                            md.MailboxAddress = rdr["MailboxAddress"].ToString();
                            string passwd = rdr["MailboxPassword"].ToString();
                            // A NULL column reads as an empty string through ToString. That value,
                            // like an empty one, becomes null instead of being passed to Decrypt.
                            md.MailboxPassword = string.IsNullOrEmpty(passwd) ? null : _securePassword.Decrypt(passwd);
                            md.TargetMailbox = rdr["TargetMailbox"].ToString();
                            md.IsStop = rdr["IsStop"].ToString();
                            string OfficeMailboxPassword = rdr["Office365MailboxPassword"].ToString();
                            md.Office365MailboxPassword = string.IsNullOrEmpty(OfficeMailboxPassword) ? null : _securePassword.Decrypt(OfficeMailboxPassword);
                            md.Office365MailboxAddress = rdr["Office365MailboxAddress"].ToString();
                            // Only the exact text "False" maps to false. "True", an empty string
                            // from NULL, or any other text maps to true, so a NULL IsGCMigrated
                            // reads as migrated.
                            md.IsATCMigrated = rdr["IsATCMigrated"].ToString() == "False" ? false : true;
                            md.IsGCMigrated = rdr["IsGCMigrated"].ToString() == "False" ? false : true;
                            md.IsGCalMigrated = rdr["IsGCalMigrated"].ToString() == "False" ? false : true;
                            md.IsGTMigrated = rdr["IsGTMigrated"].ToString() == "False" ? false : true;
                            md.access_token = rdr["AccessToken"].ToString();
                            // A NULL or non-numeric ExpiresIn makes Convert.ToInt32 throw. The
                            // catch turns that into 0, and Update writes 0 back as NULL.
                            try
                            {
                                md.expires_in = Convert.ToInt32(rdr["ExpiresIn"]);
                            }
                            catch (Exception)
                            {
                                md.expires_in = 0;
                            }

                            md.refresh_token = rdr["RefreshToken"].ToString();
                            md.token_type = rdr["TokenType"].ToString();
                            // A NULL or unparsable CreatedTime falls back to DateTime.MinValue, so
                            // one bad value does not stop the whole listing.
                            try
                            {
                                md.Created_Time = Convert.ToDateTime(rdr["CreatedTime"]);
                            }
                            catch (Exception)
                            {
                                md.Created_Time = DateTime.MinValue;
                            }

                            // These three flags go through Convert.ToBoolean with no fallback.
                            // Their text must parse as a boolean, such as "True" or "False", or
                            // the listing ends with an exception.
                            md.IsGCOAuth = Convert.ToBoolean(rdr["IsGCOAuth"]);
                            md.IsGCalOAuth = Convert.ToBoolean(rdr["IsGCalOAuth"]);
                            md.IsGTOAuth = Convert.ToBoolean(rdr["IsGTOAuth"]);
                            md.TargetAccessToken = rdr["TargetAccessToken"].ToString();
                            md.TargetRefreshToken = rdr["TargetRefreshToken"].ToString();
                            // The target token lifetime and creation time use the same fallbacks
                            // as the source token: 0 and DateTime.MinValue when the column cannot
                            // be converted.
                            try
                            {
                                md.TargetTokenExpireIn = Convert.ToInt32(rdr["TargetTokenExpireIn"]);
                            }
                            catch (Exception)
                            {
                                md.TargetTokenExpireIn = 0;
                            }

                            try
                            {
                                md.TargetTokenCreatedTime = Convert.ToDateTime(rdr["TargetTokenCreatedTime"]);
                            }
                            catch (Exception)
                            {
                                md.TargetTokenCreatedTime = DateTime.MinValue;
                            }

                            string SendNotification = rdr["SendNotification"].ToString();
                            // An empty or NULL SendNotification becomes null. The write methods
                            // store anything other than the exact text "True" as "False".
                            md.SendNotification = string.IsNullOrEmpty(SendNotification) ? null : SendNotification;
                            results.Add(md);
                        }
                        return results;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the non-deleted mailboxes of all domains whose StateId differs from notstateid.
        /// Only the identity, address, password, stop, target and ATC fields are filled; tokens,
        /// OAuth flags, the other migrated flags and SendNotification keep their defaults. Passing
        /// one of these objects to Update would overwrite those columns with NULL, "False" or the
        /// minimum date.
        /// </summary>
        public IEnumerable<Mailbox> ListMailbox(int notstateid){
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString)){
                // Rows with a NULL StateId are left out too, because in SQL a comparison with NULL
                // is never true.
                SQLiteCommand sqlQuery = new SQLiteCommand(@"SELECT * FROM tblMailboxes WHERE StateId!=@NotStateId AND IsDeleted = @IsDeleted", connection);
                sqlQuery.Parameters.AddWithValue("@DomainId", DBNull.Value);
                sqlQuery.Parameters.AddWithValue("@StateId", DBNull.Value);
                sqlQuery.Parameters.AddWithValue("@NotStateId", notstateid);
                sqlQuery.Parameters.AddWithValue("@IsDeleted", "False");
                connection.Open();
                using (sqlQuery)
                {
                    using (SQLiteDataReader rdr = sqlQuery.ExecuteReader())
                    {
                        List<Mailbox> results = new List<Mailbox>();
                        while (rdr.Read())
                        {
                            // Uses the same mapping rules as the domain listing for the fields it
                            // fills: empty passwords become null and only "False" reads as false.
                            Mailbox md = new Mailbox
                            {
                                MailboxId = Convert.ToInt32(rdr["MailboxId"]),
                                DomainId = Convert.ToInt32(rdr["DomainId"]),
                                StateId = Convert.ToInt32(rdr["StateId"]),
                                MailboxAddress = rdr["MailboxAddress"].ToString(),
                                MailboxPassword = string.IsNullOrEmpty(rdr["MailboxPassword"].ToString()) ? null : _securePassword.Decrypt(rdr["MailboxPassword"].ToString()),
                                TargetMailbox = rdr["TargetMailbox"].ToString(),
                                IsStop = rdr["IsStop"].ToString(),
                                Office365MailboxPassword = string.IsNullOrEmpty(rdr["Office365MailboxPassword"].ToString()) ? null : _securePassword.Decrypt(rdr["Office365MailboxPassword"].ToString()),
                                Office365MailboxAddress = rdr["Office365MailboxAddress"].ToString(),
                                IsATCMigrated = rdr["IsATCMigrated"].ToString() == "False" ? false : true,
                            };
                            results.Add(md);
                        }
                        return results;
                    }
                }
            }
        }
        #endregion
        #region Update State
        /// <summary>
        /// Writes the mailbox with stateId as its state: it inserts when MailboxId is 0 and
        /// otherwise updates that row. It never touches token, OAuth or GC, GCal and GT columns,
        /// and it returns nothing. An update that matches no row, for example one marked deleted,
        /// therefore goes unnoticed.
        /// </summary>
        public void UpdateState(Mailbox mailbox, int stateId){
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString)){
                string isDeleted, isStop, isATCMigrated;
                string query;
                // A new mailbox starts not stopped, not deleted and not ATC-migrated, whatever the
                // passed object holds.
                if (mailbox.MailboxId == 0)
                {
                    isStop = "False";
                    isDeleted = "False";
                    isATCMigrated = "False";
                    query = @"INSERT INTO tblMailboxes (DomainId,MailboxAddress,MailboxPassword,StateId,TargetMailbox,IsDeleted,IsStop,
                                SendNotification,Office365MailboxPassword,Office365MailboxAddress,Creation,IsATCMigrated) VALUES(@DomainId, @MailboxAddress, @MailboxPassword, @StateId, @TargetMailbox,
                                @IsDeleted, @IsStop, @SendNotification, @Office365MailboxPassword, @Office365MailboxAddress, @Creation, @IsATCMigrated)";
                }
                else
                {
                    // For an existing row the stop and ATC flags come from the object. Only the
                    // exact text "True" for IsStop stays true.
                    isStop = mailbox.IsStop == "True" ? "True" : "False";
                    isATCMigrated = mailbox.IsATCMigrated == false ? "False" : "True";
                    isDeleted = "False";
                    // The IsDeleted guard leaves rows marked deleted unchanged. @IsDeleted is
                    // bound below, but only the INSERT text uses it.
                    query = @"UPDATE tblMailboxes SET DomainId = @DomainId, MailboxAddress = @MailboxAddress, MailboxPassword = @MailboxPassword, StateId = @StateId, TargetMailbox = @TargetMailbox,
                                IsStop = @IsStop, SendNotification = @SendNotification,Office365MailboxPassword = @Office365MailboxPassword, Office365MailboxAddress = @Office365MailboxAddress, Creation = @Creation, IsATCMigrated = @IsATCMigrated WHERE MailboxId = @MailboxId AND IsDeleted!= 'True'";
                }
                using (connection)
                {
                    SQLiteCommand sqlInsert = new SQLiteCommand(query, connection);
                    // This is bound in both branches, but the INSERT text does not name
                    // @MailboxId, so for a new mailbox the NULL is not written anywhere.
                    sqlInsert.Parameters.AddWithValue("@MailboxId", mailbox.MailboxId == 0 ? DBNull.Value : (object)mailbox.MailboxId);
                    sqlInsert.Parameters.AddWithValue("@DomainId", mailbox.DomainId);
                    sqlInsert.Parameters.AddWithValue("@StateId", stateId);
                    // Addresses are stored in lower case, so Mixed.Case is saved as mixed.case.
                    // MailboxAddress must not be null, or ToLower throws.
                    sqlInsert.Parameters.AddWithValue("@MailboxAddress", mailbox.MailboxAddress.ToLower());
                    // An empty password is stored as NULL instead of being encrypted, and the list
                    // methods read it back as null.
                    sqlInsert.Parameters.AddWithValue("@MailboxPassword", !string.IsNullOrEmpty(mailbox.MailboxPassword) ? (object)_securePassword.Encrypt(mailbox.MailboxPassword) : DBNull.Value);
                    sqlInsert.Parameters.AddWithValue("@TargetMailbox", mailbox.TargetMailbox == "True" ? "True" : "False");
                    sqlInsert.Parameters.AddWithValue("@IsStop", isStop);
                    sqlInsert.Parameters.AddWithValue("@SendNotification", mailbox.SendNotification == "True" ? "True" : "False");
                    sqlInsert.Parameters.AddWithValue("@Office365MailboxPassword", !string.IsNullOrEmpty(mailbox.Office365MailboxPassword) ? (object)_securePassword.Encrypt(mailbox.Office365MailboxPassword) : DBNull.Value);
                    sqlInsert.Parameters.AddWithValue("@Office365MailboxAddress", !string.IsNullOrEmpty(mailbox.Office365MailboxAddress) ? (object)mailbox.Office365MailboxAddress.ToLower() : DBNull.Value);
                    // The bool Creation is stored as the text "True" or "False", like the other
                    // flags.
                    sqlInsert.Parameters.AddWithValue("@Creation", mailbox.Creation ? "True" : "False");
                    sqlInsert.Parameters.AddWithValue("@IsATCMigrated", isATCMigrated);
                    sqlInsert.Parameters.AddWithValue("@IsDeleted", isDeleted);
                    connection.Open();
                    using (sqlInsert)
                    {
                        sqlInsert.ExecuteNonQuery();
                    }
                }
            }
        }
        #endregion
        #region Update
        /// <summary>
        /// Inserts the mailbox when MailboxId is 0; otherwise it updates every column of that
        /// non-deleted row, source and target tokens included. It returns true when a row was
        /// written. It returns false when the update matched no row or when anything throws,
        /// including a null MailboxAddress, so the caller gets no exception detail.
        /// </summary>
        public bool Update(Mailbox mailbox)
        {
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                try
                {
                    string isDeleted, isStop, isATCMigrated, isGCMigrated, isGCalMigrated, isGTMigrated;
                    string query;
                    // A new row gets all four migrated flags as "False". The INSERT also leaves
                    // out every token column, so tokens can only be stored by a later update of
                    // the row.
                    if (mailbox.MailboxId == 0)
                    {
                        isStop = "False";
                        isDeleted = "False";
                        isATCMigrated = "False";
                        isGCMigrated = "False";
                        isGCalMigrated = "False";
                        isGTMigrated = "False";
                        query = @"INSERT INTO tblMailboxes (DomainId,MailboxAddress,MailboxPassword,StateId,TargetMailbox,IsDeleted,IsStop,
                                SendNotification,Office365MailboxPassword,Office365MailboxAddress,Creation,IsATCMigrated,IsGCMigrated,IsGCalMigrated,IsGTMigrated) VALUES(@DomainId, @MailboxAddress, @MailboxPassword, @StateId, @TargetMailbox,
                                @IsDeleted, @IsStop, @SendNotification, @Office365MailboxPassword, @Office365MailboxAddress, @Creation, @IsATCMigrated, @IsGCMigrated,@IsGCalMigrated,@IsGTMigrated)";
                    }
                    else
                    {
                        isStop = mailbox.IsStop == "True" ? "True" : "False";
                        isATCMigrated = mailbox.IsATCMigrated == false ? "False" : "True";
                        isGCMigrated = mailbox.IsGCMigrated == false ? "False" : "True";
                        isGCalMigrated = mailbox.IsGCalMigrated == false ? "False" : "True";
                        isGTMigrated = mailbox.IsGTMigrated == false ? "False" : "True";
                        isDeleted = "False";
                        // Only this UPDATE names the token columns. TokenType is not among them;
                        // AddAccessToken is the method that writes it.
                        query = @"UPDATE tblMailboxes SET DomainId = @DomainId, MailboxAddress = @MailboxAddress, MailboxPassword = @MailboxPassword, StateId = @StateId, TargetMailbox = @TargetMailbox,
                                IsStop = @IsStop, SendNotification = @SendNotification,Office365MailboxPassword = @Office365MailboxPassword, Office365MailboxAddress = @Office365MailboxAddress, Creation = @Creation, IsATCMigrated = @IsATCMigrated, IsGCMigrated = @IsGCMigrated, IsGCalMigrated = @IsGCalMigrated, IsGTMigrated = @IsGTMigrated, AccessToken = @AccessToken, ExpiresIn = @ExpiresIn, RefreshToken = @RefreshToken, CreatedTime = @CreatedTime, TargetAccessToken = @TargetAccessToken, TargetTokenExpireIn = @TargetTokenExpireIn,
                                TargetRefreshToken = @TargetRefreshToken, TargetTokenCreatedTime = @TargetTokenCreatedTime WHERE MailboxId = @MailboxId AND IsDeleted!= 'True'";
                    }
                    using (connection)
                    {
                        SQLiteCommand sqlInsert = new SQLiteCommand(query, connection);
                        sqlInsert.Parameters.AddWithValue("@MailboxId", mailbox.MailboxId == 0 ? DBNull.Value : (object)mailbox.MailboxId);
                        sqlInsert.Parameters.AddWithValue("@DomainId", mailbox.DomainId);
                        // A StateId of 0 is stored as 1, so an object with no state set is written
                        // with state 1, while a mailbox holding state 3 keeps 3.
                        sqlInsert.Parameters.AddWithValue("@StateId", mailbox.StateId == 0 ? 1 : mailbox.StateId);
                        sqlInsert.Parameters.AddWithValue("@MailboxAddress", mailbox.MailboxAddress.ToLower());
                        sqlInsert.Parameters.AddWithValue("@MailboxPassword", !string.IsNullOrEmpty(mailbox.MailboxPassword) ? (object)_securePassword.Encrypt(mailbox.MailboxPassword) : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@TargetMailbox", mailbox.TargetMailbox == "True" ? "True" : "False");
                        sqlInsert.Parameters.AddWithValue("@IsStop", isStop);
                        sqlInsert.Parameters.AddWithValue("@SendNotification", mailbox.SendNotification == "True" ? "True" : "False");
                        sqlInsert.Parameters.AddWithValue("@Office365MailboxPassword", !string.IsNullOrEmpty(mailbox.Office365MailboxPassword) ? (object)_securePassword.Encrypt(mailbox.Office365MailboxPassword) : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@Office365MailboxAddress", !string.IsNullOrEmpty(mailbox.Office365MailboxAddress) ? (object)mailbox.Office365MailboxAddress.ToLower() : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@Creation", mailbox.Creation ? "True" : "False");
                        sqlInsert.Parameters.AddWithValue("@IsATCMigrated", isATCMigrated);
                        sqlInsert.Parameters.AddWithValue("@IsGCMigrated", isGCMigrated);
                        sqlInsert.Parameters.AddWithValue("@IsGCalMigrated", isGCalMigrated);
                        sqlInsert.Parameters.AddWithValue("@IsGTMigrated", isGTMigrated);
                        sqlInsert.Parameters.AddWithValue("@AccessToken", !string.IsNullOrEmpty(mailbox.access_token) ? (object)mailbox.access_token : DBNull.Value);
                        // A lifetime of 0 becomes NULL. ListMailbox(Domain) turns a NULL lifetime
                        // back into 0, so a zero value survives the round trip.
                        sqlInsert.Parameters.AddWithValue("@ExpiresIn", mailbox.expires_in == 0 ? DBNull.Value : (object)mailbox.expires_in);
                        sqlInsert.Parameters.AddWithValue("@RefreshToken", !string.IsNullOrEmpty(mailbox.refresh_token) ? (object)mailbox.refresh_token : DBNull.Value);
                        // Convert.ToString of a DateTime is never empty, so the time is always
                        // written, as text in the current culture's format. A mailbox whose
                        // CreatedTime was read as DateTime.MinValue gets that minimum date written
                        // back.
                        sqlInsert.Parameters.AddWithValue("@CreatedTime", !string.IsNullOrEmpty(Convert.ToString(mailbox.Created_Time)) ? (object)Convert.ToString(mailbox.Created_Time) : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@TargetAccessToken", !string.IsNullOrEmpty(mailbox.TargetAccessToken) ? (object)mailbox.TargetAccessToken : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@TargetTokenExpireIn", mailbox.TargetTokenExpireIn == 0 ? DBNull.Value : (object)mailbox.TargetTokenExpireIn);
                        sqlInsert.Parameters.AddWithValue("@TargetRefreshToken", !string.IsNullOrEmpty(mailbox.TargetRefreshToken) ? (object)mailbox.TargetRefreshToken : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@TargetTokenCreatedTime", !string.IsNullOrEmpty(Convert.ToString(mailbox.TargetTokenCreatedTime)) ? (object)Convert.ToString(mailbox.TargetTokenCreatedTime) : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@IsDeleted", isDeleted);
                        connection.Open();
                        using(sqlInsert)
                        {
                            // Zero affected rows means the id was not found or the row is marked
                            // deleted.
                            if (sqlInsert.ExecuteNonQuery() == 0)
                            {
                                return false;
                            }
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure, from encryption to the SQL command, is reported only as false.
                    return false;
                }
            }
        }
        #endregion
        #region AddAccessToken
        /// <summary>
        /// Stores the tokens from p on an existing mailbox row, along with its other main columns,
        /// or inserts a new mailbox when MailboxId is 0. It returns true only when a row was
        /// written. Unlike Update, it takes the token values from p as they are, writes TokenType,
        /// and leaves the GCal and GT flags and the target token columns unchanged.
        /// </summary>
        public bool AddAccessToken(Mailbox mailbox, GooglePlusAccessToken p)
        {
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                try
                {
                    string isDeleted, isStop, isATCMigrated, isGCMigrated;
                    string query;
                    // The INSERT names no token column, so for a new mailbox the tokens in p are
                    // not stored.
                    if (mailbox.MailboxId == 0)
                    {
                        isStop = "False";
                        isDeleted = "False";
                        isATCMigrated = "False";
                        isGCMigrated = "False";
                        query = @"INSERT INTO tblMailboxes (DomainId,MailboxAddress,MailboxPassword,StateId,TargetMailbox,IsDeleted,IsStop,
                                SendNotification,Office365MailboxPassword,Office365MailboxAddress,Creation,IsATCMigrated,IsGCMigrated) VALUES(@DomainId, @MailboxAddress, @MailboxPassword, @StateId, @TargetMailbox,
                                @IsDeleted, @IsStop, @SendNotification, @Office365MailboxPassword, @Office365MailboxAddress, @Creation, @IsATCMigrated, @IsGCMigrated)";
                    }
                    else
                    {
                        isStop = mailbox.IsStop == "True" ? "True" : "False";
                        isATCMigrated = mailbox.IsATCMigrated == false ? "False" : "True";
                        isGCMigrated = mailbox.IsGCMigrated == false ? "False" : "True";
                        isDeleted = "False";
                        query = @"UPDATE tblMailboxes SET DomainId = @DomainId, MailboxAddress = @MailboxAddress, MailboxPassword = @MailboxPassword, StateId = @StateId, TargetMailbox = @TargetMailbox,
                                IsStop = @IsStop, SendNotification = @SendNotification,Office365MailboxPassword = @Office365MailboxPassword, Office365MailboxAddress = @Office365MailboxAddress, Creation = @Creation, IsATCMigrated = @IsATCMigrated, AccessToken = @AccessToken, ExpiresIn = @ExpiresIn, RefreshToken = @RefreshToken, TokenType = @TokenType, CreatedTime = @CreatedTime,
                                IsGCMigrated = @IsGCMigrated WHERE MailboxId = @MailboxId AND IsDeleted!= 'True'";
                    }
                    using (connection)
                    {
                        SQLiteCommand sqlInsert = new SQLiteCommand(query, connection);
                        sqlInsert.Parameters.AddWithValue("@MailboxId", mailbox.MailboxId == 0 ? DBNull.Value : (object)mailbox.MailboxId);
                        sqlInsert.Parameters.AddWithValue("@DomainId", mailbox.DomainId);
                        // As in Update, a StateId of 0 is written as 1.
                        sqlInsert.Parameters.AddWithValue("@StateId", mailbox.StateId == 0 ? 1 : mailbox.StateId);
                        sqlInsert.Parameters.AddWithValue("@MailboxAddress", mailbox.MailboxAddress.ToLower());
                        sqlInsert.Parameters.AddWithValue("@MailboxPassword", !string.IsNullOrEmpty(mailbox.MailboxPassword) ? (object)_securePassword.Encrypt(mailbox.MailboxPassword) : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@TargetMailbox", mailbox.TargetMailbox == "True" ? "True" : "False");
                        sqlInsert.Parameters.AddWithValue("@IsStop", isStop);
                        sqlInsert.Parameters.AddWithValue("@SendNotification", mailbox.SendNotification == "True" ? "True" : "False");
                        sqlInsert.Parameters.AddWithValue("@Office365MailboxPassword", !string.IsNullOrEmpty(mailbox.Office365MailboxPassword) ? (object)_securePassword.Encrypt(mailbox.Office365MailboxPassword) : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@Office365MailboxAddress", !string.IsNullOrEmpty(mailbox.Office365MailboxAddress) ? (object)mailbox.Office365MailboxAddress.ToLower() : DBNull.Value);
                        sqlInsert.Parameters.AddWithValue("@Creation", mailbox.Creation ? "True" : "False");
                        sqlInsert.Parameters.AddWithValue("@IsATCMigrated", isATCMigrated);
                        sqlInsert.Parameters.AddWithValue("@IsGCMigrated", isGCMigrated);
                        // These are bound as given, with no mapping of empty or zero values to
                        // NULL as Update does.
                        sqlInsert.Parameters.AddWithValue("@AccessToken", p.access_token);
                        sqlInsert.Parameters.AddWithValue("@ExpiresIn", p.expires_in);
                        sqlInsert.Parameters.AddWithValue("@RefreshToken", p.refresh_token);
                        sqlInsert.Parameters.AddWithValue("@TokenType", p.token_type);
                        sqlInsert.Parameters.AddWithValue("@CreatedTime", p.Created_Time);
                        sqlInsert.Parameters.AddWithValue("@IsDeleted", isDeleted);
                        connection.Open();
                        using(sqlInsert)
                        {
                            if (sqlInsert.ExecuteNonQuery() == 0)
                            {
                                return false;
                            }
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // The connection is closed before false is returned. Any error from closing is
                    // ignored, so the method still returns false instead of throwing.
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception)
                    {

                    }
                    return false;
                }
            }
        }
        #endregion
        #region Email Notification List
        /// <summary>
        /// Returns the Name and Value of every tblConfig row in the given section, sorted by the
        /// OrderBy column ascending. A section with no rows gives an empty list.
        /// </summary>
        public List<Config> EmailNotification(int ConfigSectionId)
        {
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                SQLiteCommand sqlQuery = new SQLiteCommand("SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId Order By OrderBy ASC", connection);
                sqlQuery.Parameters.AddWithValue("@ConfigSectionId", ConfigSectionId);
                connection.Open();
                using(sqlQuery)
                {
                    using(SQLiteDataReader rdr = sqlQuery.ExecuteReader())
                    {
                        List<Config> results = new List<Config>();
                        while (rdr.Read())
                        {
                            Config md = new Config();
                            md.Name = Convert.ToString(rdr["Name"]);
                            md.Value = Convert.ToString(rdr["Value"]);
                            results.Add(md);
                        }
                        return results;
                    }
                }
            }
        }
        #endregion
        #region Get Email Text
        /// <summary>
        /// Picks one config row from the section: the 'ExpireTokenEmail' row when projectGuid holds
        /// any non-whitespace text, otherwise the 'EmailText' row. The guid only chooses which name
        /// to look up and is not used in the query.
        /// </summary>
        public Config EmailText(int ConfigSectionId,string projectGuid=null)
        {
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                string sqlCommand="";
                if(!string.IsNullOrWhiteSpace(projectGuid))
                {
                    sqlCommand = "SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId AND Name = 'ExpireTokenEmail' Order By OrderBy ASC";
                }
                else
                {
                    sqlCommand = "SELECT * FROM tblConfig WHERE ConfigSectionId = @ConfigSectionId AND Name = 'EmailText' Order By OrderBy ASC";
                }
                SQLiteCommand sqlQuery = new SQLiteCommand(sqlCommand, connection);
                sqlQuery.Parameters.AddWithValue("@ConfigSectionId", ConfigSectionId);
                connection.Open();
                using (sqlQuery)
                {
                    using (SQLiteDataReader rdr = sqlQuery.ExecuteReader())
                    {
                        Config config = new Config();
                        // When several rows match, each one overwrites the last, so the row with
                        // the highest OrderBy wins. With no match, the returned Config keeps its
                        // default Name and Value.
                        while (rdr.Read())
                        {
                            config.Name = Convert.ToString(rdr["Name"]);
                            config.Value = Convert.ToString(rdr["Value"]);
                        }
                        return config;
                    }
                }
            }
        }
        #endregion
       
        #region Add or Update Mailbox Stats
        /// <summary>
        /// Adds the given counts to today's stats row for the mailbox, creating the row if there is
        /// none, and returns true when the write touched a row. The passed object is changed in
        /// place: its TransferredEmails and TransferredSize end up holding the day's totals.
        /// </summary>
        public bool AddUpdateMailboxStats(MailboxStats mailboxStats)
        {
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                try
                {
                    string query;
                    // The day is taken once, so a call that runs across midnight writes the row it read.
                    var statsDate = System.DateTime.Now.ToShortDateString();
                    // The read and the write share one connection. It is opened here and stays
                    // open for the INSERT or UPDATE below.
                    using (var command = new SQLiteCommand("SELECT * FROM tblMailboxStats WHERE MailboxId=@MailboxId AND StatsDate=@StatsDate", connection))
                    {
                        command.Parameters.AddWithValue("@MailboxId", mailboxStats.MailboxId);
                        // StatsDate is the short date text of the current culture, so stored rows
                        // match only when they were written with the same date format.
                        command.Parameters.AddWithValue("@StatsDate", statsDate);
                        connection.Open();
                        SQLiteDataReader sqlDataReader;
                        int i = 0;
                        using (sqlDataReader = command.ExecuteReader())
                        {
                            while (sqlDataReader.Read())
                            {
                                // Stored counts are added onto the new ones. With 10 emails and
                                // 2.5 stored for today and a call carrying 5 and 1.0, the object
                                // ends at 15 and 3.5, and those totals are written. If several
                                // rows match, all of them are summed and the UPDATE sets each of
                                // them to that total.
                                mailboxStats.TransferredEmails = mailboxStats.TransferredEmails + Convert.ToInt32(sqlDataReader["TransferredEmails"]);
                                mailboxStats.TransferredSize = mailboxStats.TransferredSize + Convert.ToDouble(sqlDataReader["TransferredSize"]);
                                i++;
                            }
                        }
                        // i counts today's rows for this mailbox. Zero means this is the mailbox's
                        // first stats of the day, so a row is inserted.
                        if (i == 0)
                        {
                            query = "INSERT INTO tblMailboxStats (DomainId,MailboxId,StatsDate,TransferredSize,TransferredEmails) VALUES(@DomainId, @MailboxId, @StatsDate, @TransferredSize,@TransferredEmails)";
                        }
                        else
                        {
                            query = "UPDATE tblMailboxStats SET DomainId = @DomainId, MailboxId = @MailboxId, TransferredSize = @TransferredSize, StatsDate = @StatsDate,TransferredEmails = @TransferredEmails  WHERE MailboxId = @MailboxId AND StatsDate=@StatsDate";
                        }
                    }
                    using (SQLiteCommand sqlInsert = new SQLiteCommand(query, connection))
                    {
                        sqlInsert.Parameters.AddWithValue("@MailboxId", mailboxStats.MailboxId == 0 ? DBNull.Value : (object)mailboxStats.MailboxId);
                        sqlInsert.Parameters.AddWithValue("@DomainId", mailboxStats.DomainId);
                        sqlInsert.Parameters.AddWithValue("@TransferredSize", mailboxStats.TransferredSize == 0.0 ? 0.0 : (object)mailboxStats.TransferredSize);
                        sqlInsert.Parameters.AddWithValue("@StatsDate", statsDate);
                        sqlInsert.Parameters.AddWithValue("@TransferredEmails", mailboxStats.TransferredEmails == 0 ? 0 : (object)mailboxStats.TransferredEmails);
                        using(sqlInsert)
                        {
                            // Zero affected rows is reported as false, just like an exception.
                            if (sqlInsert.ExecuteNonQuery() == 0)
                            {
                                return false;
                            }
                            return true;
                        }
                    }
                }
                catch (Exception)
                {
                    // On any failure the connection is closed, errors from closing are ignored and
                    // false is returned. The caller's object may already hold the added totals by
                    // then, even though nothing was written.
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
            }
        }       
        #endregion
    }
}
