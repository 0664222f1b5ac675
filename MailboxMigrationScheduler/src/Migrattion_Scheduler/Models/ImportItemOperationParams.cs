using Microsoft.Exchange.WebServices.Data;
using System.Collections.ObjectModel;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Carries exported messages or their XML with endpoints and logins for both mailboxes, so one
    /// call can read source and write target.
    /// </summary>
    public class ImportItemOperationParams
    {
        public ImportItemOperationParams()
        {
            ExportedEmails = new Collection<EmailMessage>();
        }

        #region Properties
        public Collection<EmailMessage> ExportedEmails { get; set; }
        public string ExportedXML { get; set; }

        public string TargetFolderId { get; set; }
        public string SourceEWSUrl { get; set; }
        public string TargetEWSUrl { get; set; }
        public string SourceUsername { get; set; }
        public string SourcePassword { get; set; }
        public string TargetUsername { get; set; }
        public string TargetPassword { get; set; }
        #endregion
    }
}
