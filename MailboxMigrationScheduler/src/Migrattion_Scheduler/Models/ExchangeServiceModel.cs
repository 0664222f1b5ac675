using Migrator_Scheduler;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Connection details for one mailbox; IsSource tells the source mailbox from the target.
    /// </summary>
    public class ExchangeServiceModel
    {
        #region
        public ExchangeServiceModel()
        {

            // Set here so DomainDetails is never null on a new instance.
            DomainDetails = new Domain();
        }
        public string MailboxAddress { get; set; }
        public string MailboxPassword { get; set; }
        public string EWSUrl { get; set; }
        public bool IsSource { get; set; }

        internal Domain DomainDetails { get; set; }
        #endregion
    }
}
