using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Migrattion_Scheduler.Models;
using Newtonsoft.Json;

namespace Migrattion_Scheduler.Helper
{
    /// <summary>
    /// Exchange Web Services access shared by the scheduler and the web app: connecting to a
    /// mailbox, its folder tree, and the per-message migration status kept on each source message.
    /// </summary>
    public class EWSHelper
    {
        /// <summary>
        /// The migration status (EmailStatus) that each migrated source message carries.
        /// </summary>
        public static readonly ExtendedPropertyDefinition EmailStatusProperty =
            new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "MigrationEmailStatus", MapiPropertyType.Integer);

        /// <summary>
        /// Connects to the model's mailbox: with its own credentials, or with the domain's EWS admin
        /// impersonating it when the domain enables the admin on that side (a model without a domain, as the
        /// mailbox owner's login passes, uses its own credentials). Null when the login fails.
        /// </summary>
        public ExchangeService GetExchangeService(ExchangeServiceModel model)
        {
            try
            {
                var domain = model.DomainDetails;
                var useAdmin = domain != null && (model.IsSource ? domain.EnableSourceGlobalAdmin : domain.EnableTargetGlobalAdmin);
                var service = !useAdmin ? Connect(model.EWSUrl, model.MailboxAddress, model.MailboxPassword)
                    : model.IsSource ? Connect(model.EWSUrl, domain.EWSSourceServerEmail, domain.EWSSourceServerPassword)
                    : Connect(model.EWSUrl, domain.EWSTargetServerEmail, domain.EWSTargetServerPassword);
                if (useAdmin)
                {
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, model.MailboxAddress);
                }
                Folder.Bind(service, WellKnownFolderName.MsgFolderRoot);
                return service;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Every mail folder below the mailbox's root: ActualPath is the names joined by the
        /// separator, JsonPath the list of FolderInfo from the top folder down to this one.
        /// </summary>
        public FolderPathList GetMailboxFolders(ExchangeService service, string mailbox, string separator)
        {
            var result = new FolderPathList();
            AddFolders(service, new FolderId(WellKnownFolderName.MsgFolderRoot, mailbox), "", new List<FolderInfo>(), separator, result);
            result.IsSuccess = true;
            return result;
        }

        private static void AddFolders(ExchangeService service, FolderId parent, string path, List<FolderInfo> chain, string separator, FolderPathList result)
        {
            foreach (var folder in service.FindFolders(parent, new FolderView(int.MaxValue)))
            {
                var folderPath = path == "" ? folder.DisplayName : path + separator + folder.DisplayName;
                var folderChain = new List<FolderInfo>(chain) { new FolderInfo { FolderName = folder.DisplayName, FolderId = folder.Id.UniqueId } };
                result.FoldersPathInfo.Add(new FolderPathInfo { ActualPath = folderPath, JsonPath = JsonConvert.SerializeObject(folderChain) });
                AddFolders(service, folder.Id, folderPath, folderChain, separator, result);
            }
        }

        /// <summary>
        /// Sets the migration status of the given source messages.
        /// </summary>
        public StatusModel SetEmailStatus(ExchangeService service, IEnumerable<ItemId> items, int status)
        {
            foreach (var id in items)
            {
                var item = Item.Bind(service, id, new PropertySet(BasePropertySet.IdOnly, EmailStatusProperty));
                item.SetExtendedProperty(EmailStatusProperty, status);
                item.Update(ConflictResolutionMode.AlwaysOverwrite);
            }
            return new StatusModel { IsSuccess = true };
        }

        /// <summary>
        /// The separator of the folder paths that GetMailboxFolders gives.
        /// </summary>
        public string GetFolderSeparatorDelimiter()
        {
            return "/";
        }

        /// <summary>
        /// The scheduler's form: paths joined by GetFolderSeparatorDelimiter. With catchErrors a
        /// failure comes back as IsSuccess false with its ErrorReason.
        /// </summary>
        public FolderPathList GetMailboxFolders(ExchangeService service, string mailbox, bool catchErrors)
        {
            try
            {
                return GetMailboxFolders(service, mailbox, GetFolderSeparatorDelimiter());
            }
            catch (Exception ex) when (catchErrors)
            {
                return new FolderPathList { ErrorReason = ex.Message };
            }
        }

        /// <summary>
        /// Finds or creates DisplayName below FolderId (the mailbox's root when null), then each
        /// name of SubFolderList below the one before.
        /// </summary>
        public void CreateFolders(FolderParams folderParams)
        {
            var service = folderParams.ExchangeService;
            var parent = folderParams.FolderId ?? new FolderId(WellKnownFolderName.MsgFolderRoot, folderParams.MailboxAddress);
            foreach (var name in new[] { folderParams.DisplayName }.Concat(folderParams.SubFolderList))
            {
                var existing = service.FindFolders(parent, new SearchFilter.IsEqualTo(FolderSchema.DisplayName, name), new FolderView(1)).FirstOrDefault();
                if (existing == null)
                {
                    existing = new Folder(service) { DisplayName = name };
                    existing.Save(parent);
                }
                parent = existing.Id;
            }
        }

        /// <summary>
        /// The folder's messages that carry no migration status yet, oldest first, taken while the
        /// size so far (MB, from SizeTransferred on) is below SizeLimit, as the scheduler checks its limit.
        /// </summary>
        public FolderEmails GetFolderEmails(FolderEmailParams folderParams, ExchangeService service)
        {
            var result = new FolderEmails();
            try
            {
                var all = service.FindItems(folderParams.FolderId, new ItemView(int.MaxValue) { PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, EmailStatusProperty) });
                result.TotalEmailCount = all.TotalCount;
                var size = folderParams.SizeTransferred;
                foreach (var email in all.OfType<EmailMessage>().Where(e => !e.TryGetProperty(EmailStatusProperty, out int status)).OrderBy(e => e.DateTimeReceived))
                {
                    if (size >= folderParams.SizeLimit) break;
                    size += email.Size / 1024.0 / 1024.0;
                    result.Emails.Add(email);
                }
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                result.ErrorReason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Loads each message's MIME content; a message that cannot be read is listed in
        /// ExportEmailErrors and left out.
        /// </summary>
        public ExportOperationResult ExportItemsOperation(ExportItemOperationParams exportParams)
        {
            var result = new ExportOperationResult();
            foreach (var email in exportParams.Emails)
            {
                try
                {
                    email.Load(new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.MimeContent));
                    result.ExportedEmails.Add(email);
                }
                catch (Exception ex)
                {
                    result.ExportEmailErrors.Add(new ExportEmailError { ResponseCode = "ErrorExportItem", ErrorDesc = ex.Message });
                }
            }
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// Saves each exported message into the target folder and marks the source message
        /// Success, or Failed with an entry in EWSEmailExceptions. TransferredSize is in MB.
        /// </summary>
        public ImportOperationResult UploadItemsOperation(ImportItemOperationParams importParams)
        {
            var result = new ImportOperationResult();
            var target = Connect(importParams.TargetEWSUrl, importParams.TargetUsername, importParams.TargetPassword);
            foreach (var email in importParams.ExportedEmails)
            {
                var status = EmailStatus.Success;
                try
                {
                    new EmailMessage(target) { MimeContent = email.MimeContent }.Save(new FolderId(importParams.TargetFolderId));
                    result.TransferredEmails++;
                    result.TransferredSize += email.MimeContent.Content.Length / 1024.0 / 1024.0;
                }
                catch (Exception ex)
                {
                    status = EmailStatus.Failed;
                    result.FailedEmails++;
                    result.EWSEmailExceptions.Add(new EWSEmailException { ResponseCode = "ErrorUploadItem", ErrorDesc = ex.Message });
                }
                SetEmailStatus(email.Service, new[] { email.Id }, (int)status);
            }
            result.IsSuccess = true;
            return result;
        }

        /// <summary>
        /// A service for the given EWS URL and login, as the copy steps use for the target.
        /// </summary>
        protected static ExchangeService Connect(string ewsUrl, string username, string password)
        {
            return new ExchangeService(ExchangeVersion.Exchange2013_SP1) { Url = new Uri(ewsUrl), Credentials = new WebCredentials(username, password) };
        }
    }
}
