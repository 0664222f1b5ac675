/*
 * Holds one migration domain's settings as a flat set of properties: source and target servers
 * with their ports and port types, the target Exchange admin account and organizational unit, EWS
 * URLs and accounts, OAuth settings, concurrency limits and the migration type.
 */
using Migrattion_Scheduler.Models;

namespace Migrator_Scheduler
{
    public class Domain
    {
        public int DomainId { get; set; }
        public int StateId { get; set; }
        public string DomainName { get; set; }
        public string SourceServer { get; set; }
        public int SourceServerPort { get; set; }
        public string SourceServerPortType { get; set; }
        public string TargetServer { get; set; }
        public int TargetServerPort { get; set; }
        public string TargetServerPortType { get; set; }
        public int AdminId { get; set; }
        /// <summary>
        /// Admin account that MailboxHelper uses as the remote PowerShell credential when it
        /// creates target mailboxes.
        /// </summary>
        public string TargetExchangeUserName { get; set; }
        public string TargetExchangePassword { get; set; }
        /// <summary>
        /// Passed unchanged as the OrganizationalUnit parameter of New-Mailbox.
        /// </summary>
        public string TargetExchangeOuPath { get; set; }
        public bool Is360 { get; set; }
        public int ConcurrentMailboxes { get; set; }
        public int ConcurrentMailboxSize { get; set; }
        public string TargetFolderPrefix { get; set; }
        public string SourceEWSurl { get; set; }
        public string TargetEWSurl { get; set; }
        public bool EnableTargetGlobalAdmin { get; set; }
        public bool EnableSourceGlobalAdmin { get; set; }
        public string EWSSourceServerEmail { get; set; }
        public string EWSSourceServerPassword { get; set; }
        public string EWSTargetServerEmail { get; set; }
        public string EWSTargetServerPassword { get; set; }
        public string SourceServerOAuthSettings { get; set; }
        public string TargetServerOAuthSettings { get; set; }
        public string DomainGuid { get; set; }
        public bool EWSEnabled { get; set; }

        public MigrationType MigrationType { get; set; }
    }
}
