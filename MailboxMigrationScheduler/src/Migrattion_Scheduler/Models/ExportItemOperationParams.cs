using Microsoft.Exchange.WebServices.Data;
using System.Collections.ObjectModel;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Messages to export plus the EWS endpoint and login for the source mailbox.
    /// </summary>
    public class ExportItemOperationParams
    {
        public ExportItemOperationParams()
        {
            Emails = new Collection<EmailMessage>();
        }

        #region Properties
        public Collection<EmailMessage> Emails { get; set; }
        public string EWSUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        #endregion
    }
}
