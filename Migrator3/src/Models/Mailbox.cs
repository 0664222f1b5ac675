/*
 * The scheduler's Mailbox with view fields added: domain migration type, transfer totals, record
 * number and source OAuth type.
 */
namespace Migrator3.Models
{
    public class Mailbox : Migrator_Scheduler.Models.Mailbox
    {
        public MigrationType DomainMigrationType { get; set; }
        public double TransferredSize { get; set; }
        public int TotalEmails { get; set; }
        public int TransferredEmails { get; set; }
        public int RecordNumber { get; set; }
        public string SourceServerOAuthType { get; set; }
    }
}
