/*
 * Forwards mailbox work to one DALMailbox held by each instance: lookups and paged listings,
 * target mailbox creation and password changes, mailbox checks, Exchange and Office 365 import
 * files, failed-email handling and Google service settings. Every method calls the data layer, and
 * most return its result unchanged. GetMailbox and CheckExistance lowercase addresses before the
 * lookup. DeleteMailbox and AddFailedUids catch exceptions instead of passing them to the caller.
 * The data layer is the only state kept, so the methods need no particular call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Migrator3.DataAccessLayer;
using Migrator3.Models;

namespace Migrator3.BusinessLayer
{
    /// <summary>
    /// Facade over mailbox data access; AddMailbox, UpdateMailbox and AddUpdate all reach the same
    /// add-or-update call.
    /// </summary>
    public class MailboxBusinessLayer
    {
        /// <summary>
        /// The only state, set once in the constructor and shared by every call on this instance.
        /// </summary>
        readonly DALMailbox _dal;

        public MailboxBusinessLayer()
        {
            // Each new business layer also builds a new data layer. DALDomain.ListDomains and
            // SchedulerUpdate create one per domain in their loops.
            _dal = new DALMailbox();
        }

        public bool AddMailbox(Mailbox mailbox)
        {
            return _dal.AddUpdate(mailbox);
        }

        public bool UpdateGoogleService(GoogleServices gs)
        {
            return _dal.UpdateGoogleService(gs);
        }

        public bool UpdateGoogleServiceOAuth(GoogleServices gs)
        {
            return _dal.UpdateGoogleServiceOAuth(gs);
        }

        public int GetServiceCount()
        {
            return _dal.GetServiceCount();
        }

        public bool AddAccessToken(Mailbox mailbox, GooglePlusAccessToken p)
        {
            return _dal.AddAccessToken(mailbox, p);
        }

        /// <summary>
        /// Unlike GetMailbox(Mailbox), this overload does not lowercase the address, so the data
        /// layer receives it exactly as the caller typed it.
        /// </summary>
        public Mailbox GetMailBox(int MailboxId, string MailboxAddress)
        {
            // Only the id and the address are set; every other Mailbox property keeps its default
            // for the lookup.
            var mailbox = new Mailbox();
            mailbox.MailboxId = MailboxId;
            mailbox.MailboxAddress = MailboxAddress;
            return _dal.GetMailbox(mailbox);
        }

        public IEnumerable<MailboxView> ListMailbox(string address, int domainid, int stateId, int page, int pageSize)
        {
            return _dal.ListMailbox(address, domainid, stateId, page, pageSize);
        }

        /// <summary>
        /// Takes the same arguments as ListMailbox, so a caller can pass one set of filter and
        /// paging values to both the list and its count.
        /// </summary>
        public int GetMailboxCount(string address, int domainid, int stateId, int page, int pageSize)
        {
            return _dal.MailboxCount(address, domainid, stateId, page, pageSize);
        }

        public bool ResetMailbox(int mailboxid)
        {
            return _dal.ResetMailbox(mailboxid);
        }

        /// <summary>
        /// Lowercases both addresses before lookup, so matching ignores case provided stored
        /// addresses are lowercase too. The passed object is modified in place.
        /// </summary>
        public Mailbox GetMailbox(Mailbox mailbox)
        {
            if (!string.IsNullOrWhiteSpace(mailbox.MailboxAddress))
                mailbox.MailboxAddress = mailbox.MailboxAddress.ToLower();

            if (!string.IsNullOrWhiteSpace(mailbox.Office365MailboxAddress))
                mailbox.Office365MailboxAddress = mailbox.Office365MailboxAddress.ToLower();

            return _dal.GetMailbox(mailbox);
        }

        public bool SetIgnoreSync(int IgnoreSync, int recordId)
        {
            return _dal.SetIgnoreSync(IgnoreSync, recordId);
        }

        public bool CreateTargetMailbox(int domainId, int mailboxId, string firstName, string lastName)
        {
            return _dal.CreateTargetMailbox(domainId, mailboxId, firstName, lastName);
        }

        public bool ChangeTargetPassword(int domainId, int mailboxId, string OldPassword, string NewPassword)
        {
            return _dal.ChangeTargetPassword(domainId, mailboxId, OldPassword, NewPassword);
        }

        public bool UpdateMailbox(Mailbox m)
        {
            return _dal.AddUpdate(m);
        }

        public bool SendEmailNotification(string address, string projectGuid = "")
        {
            return _dal.SendEmailNotification(address, projectGuid);
        }

        /// <summary>
        /// Throws on a null address. The comparison with a fresh Mailbox is a reference check and
        /// always differs, so the result rests on the null check alone.
        /// </summary>
        public bool CheckExistance(string mailboxAddress)
        {
            // The address is lowercased here and again inside GetMailbox; either step alone gives
            // the same lookup key.
            var mailbox = GetMailbox(new Mailbox
            {
                MailboxAddress = mailboxAddress.ToLower()
            });
            return (mailbox != new Mailbox() && mailbox != null);
        }

        /// <summary>
        /// Deletes the domain's mailboxes when domainId is set, else the one mailbox. Any exception is
        /// reported as false.
        /// </summary>
        public bool DeleteMailbox(int domainId = 0, int mailboxId = 0)
        {
            try
            {
                var result = _dal.DeleteMailbox(domainId, mailboxId);
                return result;
            }
            catch (Exception)
            {

                // A false from a caught exception looks the same to the caller as a false returned
                // by the data layer.
                return false;
            }
        }

        /// <summary>
        /// DALDomain.SchedulerUpdate counts the StateId values of these mailboxes to choose the
        /// domain's next state.
        /// </summary>
        public IEnumerable<Mailbox> ListMailboxesForUpdate(Domain domain)
        {
            return _dal.ListMailboxForUpdate(domain);
        }


        public bool TargetExchangeMailboxChangePassword(int domainId, int mailboxId, string OldPassword, string NewPassword)
        {
            return _dal.TargetExchangeMailboxChangePassword(domainId, mailboxId, OldPassword, NewPassword);
        }


        /// <summary>
        /// Returns the data layer's verification tuple unchanged; its fields are defined there.
        /// </summary>
        public Tuple<bool, int, int, int, bool> VerifyUserMailbox(string address, string password)
        {
            return _dal.VerifyUserMailbox(address, password);

        }

        public bool VerifyMailbox(string address, string password, int domainId, bool isSourceMailbox = true)
        {
            // isSourceMailbox defaults to true, so callers that omit it check the mailbox as a
            // source mailbox.
            return _dal.VerifyMailbox(address, password, domainId, isSourceMailbox);
        }

        public FolderEmails GetFailedEmailsEWS(EmailsRecords emailRecord, Mailbox mailDetails)
        {
            return _dal.GetFailedEmailsEWS(emailRecord, mailDetails);
        }

        public MoveEmailResult MoveFailedEmailEWS(string emailUId, Mailbox mailbox, EmailsRecords emailsRecord)
        {
            return _dal.MoveFailedEmailEWS(emailUId, mailbox, emailsRecord);
        }

        public StatusModel IgnoreEmailEWS(string emailUId, Mailbox mailbox)
        {
            return _dal.IgnoreEmailEWS(emailUId, mailbox);

        }

        public List<ExchangeFile> ParseExchangeFile(string path, int domainId)
        {
            return _dal.ParseExchangeFile(path, domainId);
        }

        public bool SaveExchangeFile(string path, int domainId)
        {
            return _dal.SaveExchangeFile(path, domainId);
        }

        public List<Office365File> ParseOfficeFile(string path, int domainId)
        {
            return _dal.ParseOfficeFile(path, domainId);
        }

        public bool SaveOfficeFile(string path, int domainId)
        {
            return _dal.SaveOfficeFile(path, domainId);
        }

        public MailboxLoginCase CheckMailboxLoginCase(string address, string password)
        {
            return _dal.CheckMailboxLoginCase(address, password);
        }

        public List<MailboxMessage> GetMailboxesDetails(string address, string password, string domainId, string sourceFolder, List<string> mailboxesUids)
        {
            return _dal.GetMailboxesDetails(address, password, domainId, sourceFolder, mailboxesUids);
        }

        public bool MoveMailboxes(string domainId, int mailboxId, string sourceFolder, string mailboxesUid, int previousEmails, double previousSize)
        {
            return _dal.MoveMailboxes(domainId, mailboxId, sourceFolder, mailboxesUid, previousEmails, previousSize);
        }

        /// <summary>
        /// Errors while storing failed UIDs are swallowed, so a failed save loses those retry
        /// entries silently.
        /// </summary>
        public void AddFailedUids(int mailboxId, string folderName, List<string> failedUids, int transferredEmails, double transferredSize)
        {
            try
            {
                // The transferred counts go in the same call as the failed UIDs, so a swallowed
                // failure loses both.
                _dal.AddFailedUid(mailboxId, folderName, failedUids, transferredEmails, transferredSize);
            }
            catch (Exception)
            {

            }
        }

        public List<Config> GoogleCredentials(int ConfigSectionId)
        {
            return _dal.GoogleCredentials(ConfigSectionId);
        }

        /// <summary>
        /// DALDomain passes a Mailbox with only DomainId set here to get all mailboxes of one
        /// domain.
        /// </summary>
        public IEnumerable<Mailbox> ListMailbox(Mailbox m)
        {
            return _dal.ListMailbox(m);
        }

        /// <summary>
        /// This count is also shown as consumed mailboxes on the licence pages.
        /// </summary>
        public int Count()
        {
            return _dal.Count();
        }

        /// <summary>
        /// DALDomain.CompleteDomain calls this once per mailbox after setting its StateId to 4.
        /// </summary>
        public bool AddUpdate(Mailbox mailbox)
        {
            return _dal.AddUpdate(mailbox);
        }
    }
}
