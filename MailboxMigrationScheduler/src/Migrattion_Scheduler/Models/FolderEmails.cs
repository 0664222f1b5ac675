using Microsoft.Exchange.WebServices.Data;
using System.Collections.ObjectModel;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Messages read from a folder; TotalEmailCount is stored apart from Emails.Count.
    /// </summary>
    public class FolderEmails : StatusModel
    {
        public FolderEmails()
        {
            Emails = new Collection<EmailMessage>();
        }

        #region Properties

        public Collection<EmailMessage> Emails { get; set; }
        public int TotalEmailCount { get; set; }
        #endregion
    }
}
