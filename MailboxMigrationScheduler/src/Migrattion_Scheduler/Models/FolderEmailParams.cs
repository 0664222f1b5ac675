using Microsoft.Exchange.WebServices.Data;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Folder to read with a size budget; SizeTransferred counts against SizeLimit.
    /// </summary>
    public class FolderEmailParams
    {
        #region Properties

        public FolderId FolderId { get; set; }
        public double SizeLimit { get; set; }
        public double SizeTransferred { get; set; }
        public int TotalFailedEmails { get; set; }
        #endregion
    }
}
