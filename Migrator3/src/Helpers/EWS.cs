using System;
using Microsoft.Exchange.WebServices.Data;
using Migrator3.Models;

namespace Migrator3.Helpers
{
    /// <summary>
    /// The scheduler's EWS helper with what the web app adds for the failed e-mails of a folder:
    /// listing them, copying one again to the target (retry), or marking it ignored.
    /// </summary>
    public class EWS : Migrattion_Scheduler.Helper.EWSHelper
    {
        public FolderEmails GetFailedEmails(ExchangeService service, FolderEmailParams folderParams)
        {
            var result = new FolderEmails();
            var filter = new SearchFilter.IsEqualTo(EmailStatusProperty, (int)EmailStatus.Failed);
            foreach (var item in service.FindItems(folderParams.FolderId, filter, new ItemView(Math.Max(folderParams.TotalFailedEmails, 1))))
            {
                result.Emails.Add((EmailMessage)item);
            }
            result.TotalEmailCount = result.Emails.Count;
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Copies the source message's MIME content into the target folder and marks the source
        /// message migrated.
        /// </summary>
        public MoveEmailResult MoveEmail(ExchangeService sourceService, MoveEmailParams moveParams)
        {
            var source = EmailMessage.Bind(sourceService, new ItemId(moveParams.EmailId), new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.MimeContent));
            var targetService = Connect(moveParams.TargetEWSUrl, moveParams.TargetUsername, moveParams.TargetPassword);
            new EmailMessage(targetService) { MimeContent = source.MimeContent }.Save(moveParams.TargetFolderId);
            SetEmailStatus(sourceService, new[] { source.Id }, (int)EmailStatus.Success);
            return new MoveEmailResult { IsSuccess = true, TransferredEmailSize = source.MimeContent.Content.Length / 1024.0 / 1024.0 };
        }

        public StatusModel IgnoreFailedEmail(ExchangeService service, IgnoreEmailParams ignoreParams)
        {
            SetEmailStatus(service, new[] { ignoreParams.EmailId }, (int)EmailStatus.Ignore);
            return new StatusModel { IsSuccess = true };
        }
    }
}
