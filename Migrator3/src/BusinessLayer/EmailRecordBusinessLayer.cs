/*
 * Passes email-record operations straight to a DALEmails instance made in the constructor. These
 * cover fetching a record by id or by mailbox and folder, listing a mailbox's records, updating
 * transfer statistics and priorities, and reading failed message ids.
 */
using System.Collections.Generic;
using Migrator3.DataAccessLayer;
using Migrator3.Models;
using Migrator3.Security;

namespace Migrator3.BusinessLayer
{
    public class EmailRecordBusinessLayer
    {
        readonly DALEmails _dal;

        public EmailRecordBusinessLayer()
        {
            _dal = new DALEmails();
        }

        /// <summary>
        /// The failed and transferred counts and the size go to the data layer together. Its bool
        /// result is returned unchanged.
        /// </summary>
        public bool UpdateEmailRecordStatsEWS(int recordId, int totalFailedEmails, int totalTransferredEmails,double transferredSize)
        {
            return _dal.UpdateEmailRecordStatsEWS(recordId, totalFailedEmails, totalTransferredEmails, transferredSize);
        }

        public EmailsRecords GetEmailRecord(int recordId)
        {
            
            return _dal.GetEmailRecord(recordId);
        }
       
        public EmailsRecords GetRecordByMailboxFolder(int mailboxId, string folderName)
        {
            return _dal.GetRecordByMailboxFolder(mailboxId, folderName);
        }

        /// <summary>
        /// folderName is passed by ref, so any value the data layer assigns reaches the caller's
        /// variable along with the returned list.
        /// </summary>
        public List<string> GetFailedUid(int recordId,ref string folderName)
        {
            return _dal.GetFailedUid(recordId, ref folderName);
        }
        public List<EmailsRecords> EmailsRecords_List(int mailboxId)
        {
            return _dal.EmailsRecords_List(mailboxId);
        }

        public StatusModel UpdateEmailRecordPriorities(EmailsRecords record)
        {
            return _dal.UpdateEmailRecordsPriorities(record);
        }

    }
}
