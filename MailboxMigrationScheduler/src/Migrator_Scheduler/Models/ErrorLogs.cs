/*
 * Carries one error record: its name, the mailbox and domain concerned, a description and a
 * timestamp.
 */
using System;

namespace Migrator_Scheduler.Models
{
    public class ErrorLogs
    {
        public int id { get; set; }
        public string ErrorName { get; set; }
        public string MailboxAddress { get; set; }
        public string DomainName { get; set; }
        public string ErrorDescription { get; set; }
        public DateTime DateTime { get; set; }
    }
}
