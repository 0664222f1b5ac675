/*
 * View data for a mailbox page; the constructor creates Mailbox and OnlineMailboxViewModel so both
 * start non-null, while DomainDetail and the string fields start null.
 */
namespace Migrator3.Models
{
    public class MailboxViewModel
    {
        public MailboxViewModel()
        {
            Mailbox = new Mailbox();
            OnlineMailboxViewModel = new OnlineMailboxViewModel();
        }

        public string ErrorReason { get; set; }
        public string ErrorMessage { get; set; }
        public string Help { get; set; }
        public string SourceMailboxAddress { get; set; }
        public bool Is360 { get; set; }
        public Domain DomainDetail { get; set; }
        public OnlineMailboxViewModel OnlineMailboxViewModel { get; set; }
        public Mailbox Mailbox { get; set; }
    }
}
