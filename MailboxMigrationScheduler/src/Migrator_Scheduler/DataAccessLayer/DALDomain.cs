/*
 * Maps rows of the SQLite table tblDomains to Domain objects and back. Stored text is turned into
 * typed fields on the way in and back into text on the way out. GetDomain builds a full Domain,
 * including admin credentials, OAuth settings, folder prefix and EWS endpoints, and reports any
 * failure as null. ListDomain builds a lighter Domain per row and lets errors reach the caller.
 * UpdateState writes back exactly the columns ListDomain reads, plus the new state, using mirrored
 * conversions: empty ports and counts read as 0 and 0 is written as NULL, Is365 is the text "True"
 * or "False", and the Exchange password is decrypted on read and encrypted on write. Every method
 * opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Migrator_Scheduler.Models;

namespace Migrator_Scheduler.DataAccessLayer
{
    /// <summary>
    /// Data access for tblDomains; stored admin passwords pass through SecurePassword on the way in
    /// and out.
    /// </summary>
    class DALDomain
    {
        /// <summary>
        /// Static, so every DALDomain instance shares one GetConnection helper.
        /// </summary>
        private static readonly Migrator_Scheduler.Helper.GetConnection NewConnection = new Migrator_Scheduler.Helper.GetConnection();
        /// <summary>
        /// Instance field initializers run at construction, so each DALDomain fetches the
        /// connection string once and reuses it for all its queries.
        /// </summary>
        private readonly string _connectionString = NewConnection.GetConnectionString();

        /// <summary>
        /// Decrypts the Exchange and admin passwords in the readers and encrypts the Exchange
        /// password in UpdateState, so callers only ever see plaintext.
        /// </summary>
        private Migrator_Scheduler.Security.SecurePassword _securePassword = new Migrator_Scheduler.Security.SecurePassword();

        /// <summary>
        /// Returns null when no live domain matches, since reading from an empty result throws and
        /// the catch turns every failure into null.
        /// </summary>
        public Domain GetDomain(int domainid)
        {
            // The try covers opening, reading and every conversion. A non-numeric port such as
            // "abc", a required column absent from the table, or a Decrypt that throws all end as
            // null.
            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    // IsDeleted is compared as the text "False", so soft-deleted rows are never
                    // returned.
                    var command = new SQLiteCommand("Select * FROM tblDomains WHERE DomainId = @DomainId AND IsDeleted = @IsDeleted", connection);
                    // DomainId is bound as a parameter, so the id never becomes part of the SQL
                    // text.
                    command.Parameters.AddWithValue("@DomainId", domainid);
                    // This parameter is not referenced by the query and has no effect.
                    command.Parameters.AddWithValue("@DomainName", DBNull.Value);
                    command.Parameters.AddWithValue("@IsDeleted", "False");
                    connection.Open();
                    using (command)
                    {
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // The return value is ignored; with no row, the first column read
                            // throws.
                            reader.Read();
                            // The port columns are read as text first so emptiness can be tested
                            // before Convert.ToInt32. A NULL column reads as an empty string and
                            // becomes port 0.
                            string SourceServerPort = reader["SourceServerPort"].ToString();
                            string TargetServerPort = reader["TargetServerPort"].ToString();
                            // Read here only to test for emptiness; the initializer reads the
                            // column again for Decrypt.
                            string TargetExchangePassword = reader["TargetExchangePassword"].ToString();

                            // A stored NULL yields 0 concurrent mailboxes, which MigrateMailboxes
                            // then runs as a single worker.
                            string ConcurrentMailoxes = reader["ConcurrentMailboxes"].ToString();
                            string ConcurrentMailoxesSize = reader["ConcurrentMailboxSize"].ToString();

                            // Empty numeric columns map to 0, except ConcurrentMailboxSize, which
                            // defaults to 30.
                            Domain anDomain = new Domain
                            {
                                DomainId = Convert.ToInt32(reader["DomainId"]),
                                StateId = Convert.ToInt32(reader["StateId"]),
                                DomainName = reader["DomainName"].ToString(),
                                SourceServer = reader["SourceServer"].ToString(),
                                AdminId = Convert.ToInt32(reader["AdminId"]),
                                SourceServerPort = string.IsNullOrEmpty(SourceServerPort) ? 0 : Convert.ToInt32(SourceServerPort),
                                SourceServerPortType = reader["SourceServerPortType"].ToString(),
                                TargetServer = reader["TargetServer"].ToString(),
                                TargetServerPort = string.IsNullOrEmpty(TargetServerPort) ? 0 : Convert.ToInt32(TargetServerPort),
                                TargetServerPortType = reader["TargetServerPortType"].ToString(),
                                TargetExchangeUserName = reader["TargetExchangeUsername"].ToString(),
                                TargetExchangePassword = string.IsNullOrEmpty(TargetExchangePassword) ? null : _securePassword.Decrypt(reader["TargetExchangePassword"].ToString()),
                                TargetExchangeOuPath = reader["TargetExchangeOUPath"].ToString(),
                                Is360 = reader["Is365"].ToString() == "True" ? true : false,
                                ConcurrentMailboxes = string.IsNullOrEmpty(ConcurrentMailoxes) ? 0 : Convert.ToInt32(ConcurrentMailoxes),
                                ConcurrentMailboxSize = string.IsNullOrEmpty(ConcurrentMailoxesSize) ? 30 : Convert.ToInt32(ConcurrentMailoxesSize),
                                MigrationType = (Migrattion_Scheduler.Models.MigrationType)Convert.ToInt32(reader["MigrationType"]),
                                EWSSourceServerPassword = string.IsNullOrWhiteSpace(reader["SourceServerAdminPassword"].ToString()) ? null : _securePassword.Decrypt(reader["SourceServerAdminPassword"].ToString()),
                                EWSSourceServerEmail = string.IsNullOrWhiteSpace(reader["SourceServerAdminUsername"].ToString()) ? null : reader["SourceServerAdminUsername"].ToString(),
                                EWSTargetServerPassword = string.IsNullOrWhiteSpace(reader["TargetServerAdminPassword"].ToString()) ? null : _securePassword.Decrypt(reader["TargetServerAdminPassword"].ToString()),
                                EWSTargetServerEmail = string.IsNullOrWhiteSpace(reader["TargetServerAdminUsername"].ToString()) ? null : reader["TargetServerAdminUsername"].ToString(),
                                SourceServerOAuthSettings = string.IsNullOrWhiteSpace(reader["SourceServerOAuthSettings"].ToString()) ? null : reader["SourceServerOAuthSettings"].ToString(),
                                TargetServerOAuthSettings = string.IsNullOrWhiteSpace(reader["TargetServerOAuthSettings"].ToString()) ? null : reader["TargetServerOAuthSettings"].ToString(),
                                DomainGuid = string.IsNullOrWhiteSpace(reader["DomainGuid"].ToString()) ? null : reader["DomainGuid"].ToString()
                            };
                            // Global admin is treated as enabled when either the username or the
                            // password is present, not only when both are.
                            anDomain.EnableSourceGlobalAdmin = (!string.IsNullOrWhiteSpace(anDomain.EWSSourceServerEmail) || !string.IsNullOrWhiteSpace(anDomain.EWSSourceServerPassword));
                            anDomain.EnableTargetGlobalAdmin = (!string.IsNullOrWhiteSpace(anDomain.EWSTargetServerEmail) || !string.IsNullOrWhiteSpace(anDomain.EWSTargetServerPassword));
                            // Each optional column is read in its own try, so a missing column
                            // falls back to a default instead of losing the whole domain.
                            try
                            {
                                // A NULL prefix already reads as an empty string, so a missing,
                                // NULL or empty prefix all leave TargetFolderPrefix as "".
                                string _TargatePrefix = reader["TargetFolderPrefix"].ToString();
                                anDomain.TargetFolderPrefix = string.IsNullOrEmpty(_TargatePrefix) ? "" : _TargatePrefix;
                            }
                            catch { anDomain.TargetFolderPrefix = ""; }
                            try
                            {
                                string SourceEWSUrl = reader["SourceEWS"].ToString();
                                // Only an exactly empty value takes the fallback. The default
                                // endpoint is the fixed EWS path on SourceServer over HTTPS, so it
                                // depends on SourceServer having been set in the initializer
                                // above.
                                if (SourceEWSUrl != string.Empty)
                                {
                                    anDomain.SourceEWSurl = SourceEWSUrl;
                                }
                                else { anDomain.SourceEWSurl = "https://" + anDomain.SourceServer + "/EWS/Exchange.asmx"; }
                            }
                            catch
                            {
                                // A missing SourceEWS column gets the same default as an empty
                                // one.
                                anDomain.SourceEWSurl = "https://" + anDomain.SourceServer + "/EWS/Exchange.asmx";
                            }
                            try
                            {
                                // Same rule as for the source URL, built from TargetServer.
                                string TargetEWSUrl = reader["TargetEWS"].ToString();
                                if (TargetEWSUrl != string.Empty)
                                {
                                    anDomain.TargetEWSurl = TargetEWSUrl;
                                }
                                else { anDomain.TargetEWSurl = "https://" + anDomain.TargetServer + "/EWS/Exchange.asmx"; }
                            }
                            catch { anDomain.TargetEWSurl = "https://" + anDomain.TargetServer + "/EWS/Exchange.asmx"; }
                           

                            // Returned from inside the reader's using block; the reader and
                            // connection are disposed as control leaves.
                            return anDomain;
                               }
                    }
                }
            }
            catch (Exception)
            {
                // Callers such as SchedulerUpdate and VerifyMailbox receive this null as the
                // domain.
                return null;
            }
        }

        /// <summary>
        /// Lists live domains whose state differs from notstateId; unlike GetDomain, exceptions
        /// propagate to the caller.
        /// </summary>
        public IEnumerable<Domain> ListDomain(int notstateId)
        {
            // All rows are collected into a list before returning, so the caller gets a
            // materialized list rather than a sequence tied to the open reader.
            List<Domain> domains = new List<Domain>();
            using (var connection = new SQLiteConnection(_connectionString))
            {
                // Example: passing 8 returns every domain whose StateId is not 8 and whose
                // IsDeleted text is "False".
                var command = new SQLiteCommand("SELECT * FROM tblDomains WHERE StateId != @NotStateId AND IsDeleted = @IsDeleted", connection);
                // These two parameters are not referenced by the query.
                command.Parameters.AddWithValue("@AdminId", DBNull.Value);
                command.Parameters.AddWithValue("@StateId", DBNull.Value);
                command.Parameters.AddWithValue("@NotStateId", notstateId);
                command.Parameters.AddWithValue("@IsDeleted", "False");
                connection.Open();
                using (command)
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // One Domain is built per row; an empty result gives an empty list, not
                        // null.
                        while (reader.Read())
                        {
                            // Only the columns read below are filled. MigrationType, admin
                            // credentials, OAuth settings, folder prefix and EWS URLs are not set
                            // here, unlike in GetDomain.
                            Domain anDomain = new Domain();
                            anDomain.DomainId = Convert.ToInt32(reader["DomainId"]);
                            anDomain.StateId = Convert.ToInt32(reader["StateId"]);
                            anDomain.DomainName = reader["DomainName"].ToString();
                            anDomain.SourceServer = reader["SourceServer"].ToString();
                            // Unlike the guarded columns below, a NULL or non-numeric AdminId
                            // makes Convert.ToInt32 throw, and the exception reaches the caller.
                            anDomain.AdminId = Convert.ToInt32(reader["AdminId"]);

                            string SourceServerPort = reader["SourceServerPort"].ToString();
                            // Same empty-to-0 rule as GetDomain, so both readers give identical
                            // values for shared columns.
                            anDomain.SourceServerPort = string.IsNullOrEmpty(SourceServerPort) ? 0 : Convert.ToInt32(SourceServerPort);
                            anDomain.SourceServerPortType = reader["SourceServerPortType"].ToString();
                            anDomain.TargetServer = reader["TargetServer"].ToString();
                            string TargetServerPort = reader["TargetServerPort"].ToString();
                            anDomain.TargetServerPort = string.IsNullOrEmpty(TargetServerPort) ? 0 : Convert.ToInt32(TargetServerPort);
                            anDomain.TargetServerPortType = reader["TargetServerPortType"].ToString();
                            anDomain.TargetExchangeOuPath = reader["TargetExchangeOUPath"].ToString();
                            anDomain.TargetExchangeUserName = reader["TargetExchangeUsername"].ToString();
                            // The password is decrypted as GetDomain does, so UpdateState can
                            // encrypt it again when it stores the domain.
                            string TargetExchangePassword = reader["TargetExchangePassword"].ToString();
                            anDomain.TargetExchangePassword = string.IsNullOrEmpty(TargetExchangePassword) ? null : _securePassword.Decrypt(TargetExchangePassword);
                            // Only the exact text "True" sets Is360; any other stored value,
                            // including another casing, reads as false.
                            anDomain.Is360 = reader["Is365"].ToString() == "True" ? true : false;

                            string ConcurrentMailoxes = reader["ConcurrentMailboxes"].ToString();
                            anDomain.ConcurrentMailboxes = string.IsNullOrEmpty(ConcurrentMailoxes) ? 0 : Convert.ToInt32(ConcurrentMailoxes);

                            string ConcurrentMailoxesSize = reader["ConcurrentMailboxSize"].ToString();
                            // A NULL size reads as 30, matching GetDomain.
                            anDomain.ConcurrentMailboxSize = string.IsNullOrEmpty(ConcurrentMailoxesSize) ? 30 : Convert.ToInt32(ConcurrentMailoxesSize);
                            
                            
                            domains.Add(anDomain);


                        }

                        // Returned inside the usings, so the reader and connection close after the
                        // list is complete.
                        return domains;
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites every listed column from the domain object, so the caller must pass a fully
        /// populated domain.
        /// </summary>
        public void UpdateState(Domain domain, int stateid)
        {
            // There is no try here, so SQLite or Encrypt exceptions propagate to the caller,
            // unlike in GetDomain.
            using (var connection = new SQLiteConnection(_connectionString))
            {
                var command = new SQLiteCommand("UPDATE tblDomains set StateId = @StateId, DomainName = @DomainName, SourceServer = @SourceServer, SourceServerPort = @SourceServerPort, SourceServerPortType = @SourceServerPortType, TargetServer = @TargetServer, AdminId = @AdminId, TargetServerPort = @TargetServerPort, TargetServerPortType = @TargetServerPortType, TargetExchangeUsername = @TargetExchangeUsername, TargetExchangePassword = @TargetExchangePassword, TargetExchangeOUPath = @TargetExchangeOUPath, Is365 = @Is365, ConcurrentMailboxes = @ConcurrentMailboxes, ConcurrentMailboxSize = @ConcurrentMailboxSize WHERE DomainId = @DomainId", connection);
                // The WHERE clause matches on DomainId alone, with no IsDeleted filter. A
                // soft-deleted row with this id is updated too, and an id with no row changes
                // nothing without error.
                command.Parameters.AddWithValue("@DomainId", domain.DomainId);
                // The stateid argument is written, not domain.StateId, so the object's own StateId
                // is ignored.
                command.Parameters.AddWithValue("@StateId", stateid);
                command.Parameters.AddWithValue("@DomainName", domain.DomainName);
                command.Parameters.AddWithValue("@SourceServer", domain.SourceServer);
                // A port of 0 is written as NULL, mirroring the read side, where an empty column
                // becomes 0.
                command.Parameters.AddWithValue("@SourceServerPort", domain.SourceServerPort == 0 ? DBNull.Value : (object)domain.SourceServerPort);
                command.Parameters.AddWithValue("@SourceServerPortType", domain.SourceServerPortType);
                command.Parameters.AddWithValue("@TargetServer", domain.TargetServer);
                command.Parameters.AddWithValue("@AdminId", domain.AdminId);
                // Same 0-to-NULL rule as the source port.
                command.Parameters.AddWithValue("@TargetServerPort", domain.TargetServerPort == 0 ? DBNull.Value : (object)domain.TargetServerPort);
                command.Parameters.AddWithValue("@TargetServerPortType", domain.TargetServerPortType);
                command.Parameters.AddWithValue("@TargetExchangeUsername", domain.TargetExchangeUserName);
                // The password is encrypted before storage, so pass plaintext, as GetDomain
                // returns; a null password clears the column.
                command.Parameters.AddWithValue("@TargetExchangePassword", domain.TargetExchangePassword != null ? (object)_securePassword.Encrypt(domain.TargetExchangePassword) : DBNull.Value);
                command.Parameters.AddWithValue("@TargetExchangeOUPath", domain.TargetExchangeOuPath);
                // Written as "True" or "False", the exact text both readers compare against.
                command.Parameters.AddWithValue("@Is365", domain.Is360 == true ? "True" : "False");
                // 0 is stored as NULL, which both readers turn back into 0, so this value survives
                // a read-write round trip.
                command.Parameters.AddWithValue("@ConcurrentMailboxes", domain.ConcurrentMailboxes == 0 ? DBNull.Value : (object)domain.ConcurrentMailboxes);
                // A size of 0 is stored as NULL, which reads back as the default of 30, not 0.
                command.Parameters.AddWithValue("@ConcurrentMailboxSize", domain.ConcurrentMailboxSize == 0 ? DBNull.Value : (object)domain.ConcurrentMailboxSize);

                connection.Open();
                using (command)
                {
                    // The affected-row count is discarded, so callers cannot tell whether a row
                    // matched.
                    command.ExecuteNonQuery();

                }
            }
        }
    }
}
