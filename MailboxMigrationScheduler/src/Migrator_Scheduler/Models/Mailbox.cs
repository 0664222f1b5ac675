/*
 * Holds one mailbox to migrate: its source login and password, target address, state and flags,
 * Office 365 credentials, per-item migration flags, and OAuth token fields for the source and
 * target Google accounts.
 */
using System;

namespace Migrator_Scheduler.Models
{
    public class Mailbox
    {
        public int MailboxId { get; set; }
        public int DomainId { get; set; }
        /// <summary>
        /// MailboxHelper parses this as a mail address, and its local part and host become every
        /// name of the new target mailbox.
        /// </summary>
        public string MailboxAddress { get; set; } // aka Login
        /// <summary>
        /// MailboxHelper uses this as the password of the newly created target mailbox.
        /// </summary>
        public string MailboxPassword { get; set; }
        public int StateId { get; set; }
        public string TargetMailbox { get; set; }
        public string IsStop { get; set; }
        public string SendNotification { get; set; }

        public string Office365MailboxPassword { get; set; }
        public string Office365MailboxAddress { get; set; }

        public bool Creation { get; set; }
        public bool IsATCMigrated { get; set; }
        public bool IsGCalMigrated { get; set; }
        public bool IsGTMigrated { get; set; }

        // Google OAuth
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string token_type { get; set; }
        public DateTime Created_Time { get; set; }

        // Newly added OAuth
        public bool IsGCMigrated { get; set; }
        public bool IsGCOAuth { get; set; }
        public bool IsGCalOAuth { get; set; }
        public bool IsGTOAuth { get; set; }

        // Google OAuth for target mailbox
        public string TargetAccessToken { get; set; }
        public int TargetTokenExpireIn { get; set; }
        public string TargetRefreshToken { get; set; }
        public DateTime TargetTokenCreatedTime { get; set; }
        


    }
}
