using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Inputs for working on one mailbox folder; SubFolderList starts empty so callers can add to
    /// it without a null check.
    /// </summary>
    public class FolderParams
    {
        public FolderParams()
        {
            SubFolderList = new List<string>();
        }

        public ExchangeService ExchangeService { get; set; }
        public string DisplayName { get; set; }
        public bool IsSubFolder { get; set; }
        public List<string> SubFolderList { get; set; }
        public FolderId FolderId { get; set; }
        public string MailboxAddress { get; set; }
    }
}
