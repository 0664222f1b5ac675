/*
 * Holds transfer totals for one mailbox of a domain on a StatsDate: size moved and email count.
 */
using System;

namespace Migrator_Scheduler.Models
{
    public class MailboxStats
    {
        public int MailboxId { get; set; }
        public DateTime StatsDate { get; set; }
        public double TransferredSize { get; set; }

        public int DomainId { get; set; }
        public int TransferredEmails { get; set; }
    }
}
