/*
 * One mailbox row: id, address, state name, stop flag as text, transferred and unsent email
 * counts, and transferred size.
 */
namespace Migrator3.Models
{
    public class MailboxView
    {
        public int MailboxId { get; set; }
        public string MailboxAddress { get; set; }
        public string StateName { get; set; }
        public string IsStop { get; set; }
        public int TranferedEmails { get; set; }
        public int UnsentEmails { get; set; }
        public double TranferedSize { get; set; }
    }
}
