using System.Collections.ObjectModel;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Import totals; failed messages are counted in FailedEmails and detailed in
    /// EWSEmailExceptions, which starts empty.
    /// </summary>
    public class ImportOperationResult : StatusModel
    {
        public ImportOperationResult()
        {
            EWSEmailExceptions = new Collection<EWSEmailException>();
        }

        #region Properties

        public int TransferredEmails { get; set; }
        public double TransferredSize { get; set; }
        public int FailedEmails { get; set; }
        public Collection<EWSEmailException> EWSEmailExceptions { get; set; }
        #endregion
    }
}
