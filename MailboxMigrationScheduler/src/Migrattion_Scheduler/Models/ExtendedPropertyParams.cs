using Microsoft.Exchange.WebServices.Data;
using System.Collections.ObjectModel;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Status to set on the listed items through the given EWS endpoint and login.
    /// </summary>
    public class ExtendedPropertyParams
    {
        #region Properties

        public EmailStatus EmailStatus { get; set; }
        public Collection<ItemId> ItemList { get; set; }
        public string EWSUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        #endregion
    }
}
