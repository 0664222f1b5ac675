/*
 * The EWS id of the message that IgnoreFailedEmail marks Ignore.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Migrator3.Models
{
    public class IgnoreEmailParams
    {
        public ItemId EmailId { get; set; }
    }
}
