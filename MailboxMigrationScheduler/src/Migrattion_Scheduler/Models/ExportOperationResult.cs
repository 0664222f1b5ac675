using Microsoft.Exchange.WebServices.Data;
using System.Collections.ObjectModel;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Both collections start empty so failed exports can still be iterated; per-message failures
    /// go in ExportEmailErrors.
    /// </summary>
    public class ExportOperationResult : StatusModel
    {
        public ExportOperationResult()
        {
            ExportEmailErrors = new Collection<ExportEmailError>();
            ExportedEmails = new Collection<EmailMessage>();
        }

        #region Properties

        public string ExportedResult { get; set; }
        public Collection<EmailMessage> ExportedEmails { get; set; }

        public Collection<ExportEmailError> ExportEmailErrors { get; set; }
        #endregion
    }
}
