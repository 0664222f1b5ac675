/*
 * Extends the scheduler's Domain with the web form's extra fields: auth types, OAuth client
 * settings for each side, scheduler timing and a confirm-password field.
 */
using System;

namespace Migrator3.Models
{
    /// <summary>
    /// The scheduler's domain with the web form's fields; ports and concurrency may be empty on the form.
    /// </summary>
    public class Domain : Migrator_Scheduler.Domain
    {
        /// <summary>
        /// Where the base class declares these names, new hides them rather than overriding: code
        /// holding the object as Migrator_Scheduler.Domain reads the base properties, so values set
        /// only here are not seen there.
        /// </summary>
        public new int? SourceServerPort { get; set; }
        public new int? TargetServerPort { get; set; }
        public new int? ConcurrentMailboxes { get; set; }
        public new int? ConcurrentMailboxSize { get; set; }
        public new MigrationType MigrationType { get; set; }
        public int TotalMailboxCreated { get; set; }
        public int RecordNumber { get; set; }
        public string SourceServerAuthType { get; set; }
        public string TargetServerAuthType { get; set; }
        public string SourceClientId { get; set; }
        public string SourceClientSecret { get; set; }
        public string SourceDiscoveryDocumentUrl { get; set; }
        public string SourceAdditionalScope { get; set; }
        public string TargetClientId { get; set; }
        public string TargetClientSecret { get; set; }
        public string TargetDiscoveryDocumentUrl { get; set; }
        public string TargetAdditionalScope { get; set; }
        public double SchedulerInterval { get; set; }
        public bool SchedulerRepeat { get; set; }
        public DateTime SchedulerTriggerDate { get; set; }
        public DateTime SchedulerTriggerTime { get; set; }
        public string Confirmpassword { get; set; }
    }
}
