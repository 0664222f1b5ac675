/*
 * View data for one record's failed messages: mailbox and folder names, migration type, an error
 * flag and the MailboxMessage list, which starts null.
 */
using System.Collections.Generic;

namespace Migrator3.Models
{
    public class FailedEmailMessageModel
    {
        public int RecordId { get; set; }
        public string MailboxName { get; set; }
        public MigrationType DomainMigrationType { get; set; }
        public bool IsError { get; set; }
        public List<MailboxMessage> FailedMailboxMessages { get; set; }
        public string FolderName { get; set; }
    }
}
