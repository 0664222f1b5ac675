/*
 * Input for EWS.MoveEmail: the source message id as a string, the target folder id, and an EWS URL
 * and credentials for each side.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Migrator3.Models
{
    public class MoveEmailParams
    {
        public string EmailId { get; set; }
        public FolderId TargetFolderId { get; set; }
        public string SourceEWSUrl { get; set; }
        public string SourceUsername { get; set; }
        public string SourcePassword { get; set; }
        public string TargetEWSUrl { get; set; }
        public string TargetUsername { get; set; }
        public string TargetPassword { get; set; }
    }
}
