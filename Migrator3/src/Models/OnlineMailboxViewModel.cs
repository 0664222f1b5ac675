/*
 * Source and target mailbox addresses, passwords and tokens for one mailbox view.
 */
namespace Migrator3.Models
{
    public class OnlineMailboxViewModel
    {
        public string vMailboxAddress { get; set; }
        public string vMailboxPassword { get; set; }
        public string vTargetMailboxAddress { get; set; }
        public string vTargetMailboxPassword { get; set; }
        public string vSourceToken { get; set; }
        public string vTargetToken { get; set; }
    }
}
