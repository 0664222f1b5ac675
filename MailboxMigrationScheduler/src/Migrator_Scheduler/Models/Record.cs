 /*
  * Holds one folder's migration progress for a mailbox as plain settable properties, with no logic
  * of its own.
  */
 namespace Migrator_Scheduler.Models
 {
     public class Record
     {
         public int RecordId { get; set; }
         public int MailboxId { get; set; }
         public string FolderName { get; set; }
         public int LastEmailUID { get; set; }
         /// <summary>
         /// The failed UIDs are kept as one string rather than a collection.
         /// </summary>
         public string FailedEmailUIDs { get; set; }
         public int TotalEmails { get; set; }
         public int TotalFailedEmails { get; set; }
         public int TransferredEmails { get; set; }
         public double TransferredSize { get; set; }
         public bool IgnoreSync { get; set; }
         public int Priority { get; set; }
     }
 }
