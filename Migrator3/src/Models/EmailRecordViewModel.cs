/*
 * Holds a mailbox's EmailsRecords list with its name and its domain's migration type.
 */
using System.Collections.Generic;

namespace Migrator3.Models
{
    public class EmailRecordViewModel
    {
        public List<EmailsRecords> EmailsRecords { get; set; }
        public string MailboxName { get; set; }
        public MigrationType DomainMigrationType { get; set; }
    }
}
