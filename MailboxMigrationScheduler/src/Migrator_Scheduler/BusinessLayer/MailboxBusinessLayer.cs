/*
 * Business-layer front over the mailbox, domain, record, audit and error data-access classes, plus
 * the checks and notices that need a live network connection. MigrateMailboxes runs one
 * ConcurrentMailboxMigration per mailbox on the thread pool. It keeps a capped number in flight
 * and gives a freed slot the next mailbox each time a migration signals its event. VerifyMailbox
 * logs in to a domain's source or target server over IMAP or EWS and turns any failure into false.
 * DalvotiaBhaiSatisfaction relies on it to move mailboxes to state 2. SendEmailNotification builds
 * an SMTP message from stored settings and template text, and logs failures through AddError
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;

using Migrator_Scheduler.DataAccessLayer;
using Migrator_Scheduler.Helper;
using Migrator_Scheduler.Security;
using S22.Imap;
using Migrator3.Models;
using Migrator_Scheduler.Models;
using ErrorLogs = Migrator_Scheduler.Models.ErrorLogs;

namespace Migrator_Scheduler.BusinessLayer
{
    /// <summary>
    /// Each instance owns one DALMailbox; the other data-access objects are created fresh inside
    /// each method that uses them.
    /// </summary>
    class MailboxBusinessLayer
    {
        private readonly DALMailbox _dal;

        public MailboxBusinessLayer()
        {
            _dal = new DALMailbox();
        }

        public bool AddAccessToken(Mailbox mailbox, Migrattion_Scheduler.Models.GooglePlusAccessToken p)
        {
            return _dal.AddAccessToken(mailbox, p);
        }

        /// <summary>
        /// Migrates every mailbox of the domain whose StateId is not 4. It runs up to
        /// ConcurrentMailboxes at once and returns only after the WaitAll on every slot's event has
        /// completed.
        /// </summary>
        public void MigrateMailboxes(int DomainId)
        {
            var domain = GetDomain(new Mailbox { DomainId = DomainId });
            // A stored concurrency of 0 is treated as one mailbox at a time.
            var concurrent = domain.ConcurrentMailboxes == 0 ? 1 : domain.ConcurrentMailboxes;
            var mailboxes = _dal.ListMailbox(new Domain { DomainId = DomainId });
            var mailBoxesToProcess = mailboxes.Where(a => a.StateId != 4).ToList();
            if (mailBoxesToProcess.Count == 0) return;
            // WaitAny and WaitAll accept at most 64 handles, so the slot count is capped there. It
            // is then capped by the number of mailboxes so that no slot is left without work.
            // Example: ConcurrentMailboxes 100 with 10 mailboxes gives 64, then 10; with 200
            // mailboxes it stays 64.
            concurrent = concurrent > 64 ? 64 : concurrent;
            concurrent = concurrent > mailBoxesToProcess.Count ? mailBoxesToProcess.Count : concurrent;
            var doneEvents = new System.Threading.ManualResetEvent[concurrent];
            var migrations = new Migrattion_Scheduler.Helper.ConcurrentMailboxMigration[concurrent];
            // Seeds each slot with one of the first concurrent mailboxes; the slot number is
            // passed as the callback state.
            for (var i = 0; i < concurrent; i++)
            {
                doneEvents[i] = new System.Threading.ManualResetEvent(false);
                var migration = new Migrattion_Scheduler.Helper.ConcurrentMailboxMigration(mailBoxesToProcess[i], doneEvents[i]);
                migrations[i] = migration;
                System.Threading.ThreadPool.QueueUserWorkItem(migration.ThreadPoolCallback, i);
            }

            // index is the next mailbox not yet queued. Each finished slot takes it, so no more
            // than concurrent migrations run together.
            var index = concurrent;
            while (index < mailBoxesToProcess.Count)
            {
                // Blocks until any slot's event is set and returns that slot's position in
                // doneEvents.
                var i = System.Threading.WaitHandle.WaitAny(doneEvents);
                if (i != -1)
                {
                    // The old event stays signalled, so it is closed and replaced. Reusing it would
                    // make WaitAny return this slot again at once.
                    doneEvents[i].Close();
                    doneEvents[i] = new System.Threading.ManualResetEvent(false);
                    var migration = new Migrattion_Scheduler.Helper.ConcurrentMailboxMigration(mailBoxesToProcess[index], doneEvents[i]);
                    migrations[i] = migration;
                    System.Threading.ThreadPool.QueueUserWorkItem(migration.ThreadPoolCallback, i);
                    ++index;
                }
                else
                    throw new System.Exception("Index not set by wait handle.");
            }
            // Once the last mailbox is queued, this waits for the migrations still running and
            // then releases every event.
            System.Threading.WaitHandle.WaitAll(doneEvents);
            foreach (var doneEvent in doneEvents)
                doneEvent.Close();
        }

        /// <summary>
        /// Only DomainId is read from the mailbox, so callers build a bare Mailbox just to carry
        /// the id.
        /// </summary>
        public Domain GetDomain(Mailbox mailbox)
        {
            var dal = new DALDomain();
            return dal.GetDomain(mailbox.DomainId);
        }

        public IEnumerable<Mailbox> ListMailbox(int notstateid)
        {
            return _dal.ListMailbox(notstateid);
        }

        public void UpdateMailbox(Mailbox mailbox, int stateid)
        {
            _dal.UpdateState(mailbox, stateid);
        }

        public void UpdateMailboxStats(Mailbox mailbox, double transferredSize, int emailsTransferred)
        {
            // Only the domain and mailbox ids come from the mailbox; size and count are stored as
            // passed.
            var mailboxStats = new MailboxStats { DomainId = mailbox.DomainId, MailboxId = mailbox.MailboxId, TransferredSize = transferredSize, TransferredEmails = emailsTransferred };
            _dal.AddUpdateMailboxStats(mailboxStats);
        }

        /// <summary>
        /// Returns true only when a login succeeds, to the source server when isSource is true or
        /// to the target server otherwise. Every exception, a rejected login included, is swallowed
        /// and gives false.
        /// </summary>
        public bool VerifyMailbox(int domainId, string mailaddress, string password, bool isSource = true,
            bool isOAuth = false)
        {
            var domainDetails = GetDomain(new Mailbox { DomainId = domainId });
            try
            {
                switch (domainDetails.MigrationType)
                {
                    case Migrattion_Scheduler.Models.MigrationType.IMAP:
                        // The port-type setting is a string that means SSL when it equals TRUE in
                        // any letter case. When SSL applies, the process-wide ServicePointManager
                        // callback and protocol list are set, so they affect every later
                        // connection in the process.
                        if (isSource ? domainDetails.SourceServerPortType.ToUpper() == "TRUE" : domainDetails.TargetServerPortType.ToUpper() == "TRUE")
                        {
                            ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        }

                        // The S22 ImapClient constructor connects and authenticates, so reaching
                        // Logout means the credentials were accepted. With isOAuth set, the
                        // password argument is sent as the XOAUTH2 token instead.
                        if (!isOAuth)
                        {
                            using (var client = new ImapClient(isSource ? domainDetails.SourceServer : domainDetails.TargetServer,
                                isSource ? domainDetails.SourceServerPort : domainDetails.TargetServerPort, mailaddress, password,
                                AuthMethod.Login,
                                isSource ? domainDetails.SourceServerPortType.ToUpper() == "TRUE" : domainDetails.TargetServerPortType.ToUpper() == "TRUE"
                                ))
                            {
                                client.Logout();
                                return true;
                            }
                        }
                        using (var oAuthClient = new ImapClient(isSource ? domainDetails.SourceServer : domainDetails.TargetServer,
                                isSource ? domainDetails.SourceServerPort : domainDetails.TargetServerPort, mailaddress, password, AuthMethod.XOAUTH2,
                                isSource ? domainDetails.SourceServerPortType.ToUpper() == "TRUE" : domainDetails.TargetServerPortType.ToUpper() == "TRUE"
                                ))
                        {
                            oAuthClient.Logout();
                            return true;
                        }

                    // For EWS, success means only that GetExchangeService returned a non-null
                    // service; a null result breaks out and gives false.
                    case Migrattion_Scheduler.Models.MigrationType.EWS:
                        var ewsHelper = new Migrattion_Scheduler.Helper.EWSHelper();
                        var exchangeService = ewsHelper.GetExchangeService(new Migrattion_Scheduler.Models.ExchangeServiceModel
                            {
                                IsSource = isSource,
                                MailboxAddress = mailaddress,
                                MailboxPassword = password,
                                EWSUrl = isSource ? domainDetails.SourceEWSurl : domainDetails.TargetEWSurl,
                                DomainDetails = domainDetails

                            });
                        if (exchangeService != null)
                        {
                            return true;
                        }
                        break;

                    // An unknown type throws, but the catch below turns that into false as well.
                    default:
                        throw new ArgumentOutOfRangeException("MigrationType", domainDetails.MigrationType, null);
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public void AddUpdateRecord(int mailboxid, string foldername, int lastEmailUid)
        {
            // Only the mailbox, folder and last UID are set; the other Record fields keep their
            // defaults.
            var record = new Record();
            record.MailboxId = mailboxid;
            record.FolderName = foldername;
            record.LastEmailUID = lastEmailUid;

            var dal = new DALRecord();
            dal.AddUpdateRecord(record);
        }

        /// <summary>
        /// updateTotal picks which figures the record carries, and the same flag goes to the DAL
        /// call. Example: (5, "INBOX", 120) sets TotalEmails 120 only. (5, "INBOX", 40, 3.5, false,
        /// 2) sets 40 transferred emails, size 3.5 and 2 failed.
        /// </summary>
        public void UpdateEmailsStats(int mailboxid, string foldername, int emailStats, double emailSize = 0, bool updateTotal = true, int failedEmailsCount = 0)
        {
            var record = new Record();
            record.MailboxId = mailboxid;
            record.FolderName = foldername;
            if (updateTotal)
            {
                record.TotalEmails = emailStats;
            }
            else
            {
                record.TransferredEmails = emailStats;
                record.TransferredSize = emailSize;
                record.TotalFailedEmails = failedEmailsCount;
            }
            var dal = new DALRecord();
            dal.UpdateEmailsStats(record, updateTotal);
        }

        public void AddFailedUid(int mailboxid, string foldername, List<string> failedUids)
        {
            var dal = new DALRecord();
            dal.AddFailedUid(mailboxid, foldername, failedUids);
        }

        public List<string> GetFailedUid(int mailboxid, string foldername)
        {
            var dal = new DALRecord();
            return dal.GetFailedUid(mailboxid, foldername);
        }

        public Record GetRecord(int mailboxid, string foldername)
        {
            // The lookup key is only MailboxId plus FolderName.
            var rec = new Record();
            rec.MailboxId = mailboxid;
            rec.FolderName = foldername;

            var dal = new DALRecord();
            return dal.GetRecordByMailboxFolder(rec);
        }

        public IEnumerable<Record> ListRecord(Record r)
        {
            var dal = new DALRecord();
            return dal.ListRecord(r);
        }

        public void AddAuditlogs(string actionName, string personName, string actionOn, string actionDescription)
        {
            // Entries are stamped with local time and ActionType Mailbox; the catch only rethrows,
            // so DAL failures reach the caller.
            try
            {
                var auditLogs = new AuditLogs();
                auditLogs.Action = actionName;
                auditLogs.ActionBy = personName;
                auditLogs.ActionOn = actionOn;
                auditLogs.ActionDescription = actionDescription;
                auditLogs.ActionType = "Mailbox";
                auditLogs.ActionDateTime = DateTime.Now;
                var dalAuditLog = new DALAuditLogs();
                dalAuditLog.AddAuditlogs(auditLogs);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Mails the given address and returns true only when SmtpClient.Send succeeds. Any failure
        /// is logged through AddError with "-" for mailbox and domain, and the method returns
        /// false.
        /// </summary>
        public bool SendEmailNotification(string address, string projectGuid = "")
        {
            try
            {
                var connection = new GetConnection();
                var securePassword = new SecurePassword();
                // Settings are read by position: 0 server, 1 port, 2 SSL flag, 3 sender, 4 stored
                // password. The DAL must return at least five entries in that order; fewer throws
                // into the outer catch.
                var emailSetting = _dal.EmailNotification(1);

                var SMTPmodel = new SMTPSettings();
                SMTPmodel.SMTPserver = emailSetting[0].Value;
                SMTPmodel.SMTPport = emailSetting[1].Value;
                SMTPmodel.UseSSL = emailSetting[2].Value;
                SMTPmodel.EmailAddress = emailSetting[3].Value;
                SMTPmodel.EmailPassword = emailSetting[4].Value;
                // An empty stored password becomes null instead of being decrypted.
                SMTPmodel.EmailPassword =
                    string.IsNullOrEmpty(SMTPmodel.EmailPassword) ? null : securePassword.Decrypt(SMTPmodel.EmailPassword);

                Config emailText;
                if (!string.IsNullOrEmpty(projectGuid))
                {
                    emailText = _dal.EmailText(2, projectGuid);
                }
                else
                {
                    emailText = _dal.EmailText(2, null);
                }

                // The template's @mailbox placeholder becomes the recipient and @url becomes the
                // portal link. With a project guid the link is the portal base plus /Home/Login/
                // plus the guid.
                string body = emailText.Value;
                body = body.Replace("@mailbox", address);
                string portalUrl = connection.GetApiUrl();

                if (!string.IsNullOrWhiteSpace(projectGuid))
                {
                    body = body.Replace("@url",
                        portalUrl + "/Home/Login/" + projectGuid);
                }
                else
                {
                    body = body.Replace("@url", portalUrl);
                }


                MailMessage msg = new MailMessage();
                var senderAddress = SMTPmodel.EmailAddress;
                var pass = SMTPmodel.EmailPassword;
                var smtpServer = SMTPmodel.SMTPserver;
                var port = SMTPmodel.SMTPport;

                /*IsSSL Check*/
                if (Convert.ToBoolean(SMTPmodel.UseSSL))
                {
                    ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    SmtpClient smtp = new SmtpClient(smtpServer);
                    NetworkCredential NetworkCred = new NetworkCredential(senderAddress, pass);
                    msg.From = new MailAddress(senderAddress);
                    msg.To.Add(address);
                    msg.Subject = "Mailbox Migration";
                    msg.Body = body;
                    smtp.Port = Convert.ToInt32(port);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = NetworkCred;
                    smtp.EnableSsl = true;

                    // The finally disposes the client and the message whether Send succeeds or
                    // throws.
                    try
                    {
                        smtp.Send(msg);
                        return true;
                    }
                    catch (Exception)
                    {
                        AddError("Notification Email Error", "-", "-", "Error occurred while sending notification. ");
                        return false;
                    }
                    finally
                    {
                        smtp.Dispose();
                        msg.Dispose();
                    }
                }
                else
                {
                    SmtpClient smtp = new SmtpClient(smtpServer);
                    NetworkCredential NetworkCred = new NetworkCredential(senderAddress, pass);
                    msg.From = new MailAddress(senderAddress);
                    msg.To.Add(address);
                    msg.Subject = "Mailbox Migration";
                    msg.Body = body;
                    smtp.Port = Convert.ToInt32(port);
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = NetworkCred;
                    smtp.EnableSsl = false;
                    try
                    {
                        smtp.Send(msg);
                        return true;
                    }
                    catch (Exception)
                    {
                        AddError("Notification Email Error", "-", "-", "Error occurred while sending notification. ");
                        return false;
                    }
                    finally
                    {
                        smtp.Dispose();
                        msg.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // Reached by failures before sending, such as missing settings or template text,
                // or an address MailAddress rejects.
                AddError("Notification Email Error", "-", "-", "Error occurred while sending notification. ");
                return false;
            }
        }

        public void AddError(string errorName, string mailbox, string domain, string description)
        {
            // Writes one error row; callers pass "-" when there is no mailbox or domain.
            var errorLogs = new ErrorLogs();
            errorLogs.ErrorName = errorName;
            errorLogs.MailboxAddress = mailbox;
            errorLogs.DomainName = domain;
            errorLogs.ErrorDescription = description;

            var dal = new DALErrorLogs();
            dal.AddErrorLogs(errorLogs);
        }

        /// <summary>
        /// Moves each mailbox of the domain to state 2 when its credentials check out; mailboxes
        /// that fail keep their state. A source password or the source global-admin flag is needed
        /// first. On an Is360 domain the target side also needs a password or the target
        /// global-admin flag, and both logins must pass.
        /// </summary>
        public void DalvotiaBhaiSatisfaction(int domainId)

        {
            var mailboxesToProcess = _dal.ListMailbox(new Domain { DomainId = domainId }).ToList();

            if (mailboxesToProcess.Count == 0) return;
            foreach (var mailbox in mailboxesToProcess)
            {
                // The domain is loaded again for each mailbox, and VerifyMailbox loads it once
                // more for each check.
                var domain = GetDomain(mailbox);
                if (!string.IsNullOrEmpty(mailbox.MailboxPassword) || domain.EnableSourceGlobalAdmin)
                {
                    if (domain.Is360)
                    {
                        // && short-circuits, so the target login, with isSource false, is tried
                        // only after the source login passes.
                        if ((!string.IsNullOrEmpty(mailbox.Office365MailboxPassword) ||
                             domain.EnableTargetGlobalAdmin) &&
                            VerifyMailbox(domain.DomainId, mailbox.MailboxAddress, mailbox.MailboxPassword) &&
                            VerifyMailbox(domain.DomainId, mailbox.Office365MailboxAddress, mailbox.Office365MailboxPassword, false))
                        {
                            // The whole mailbox is saved with its new state through a fresh
                            // DALMailbox.
                            mailbox.StateId = 2;
                            var dalMailbox = new DALMailbox();
                            dalMailbox.Update(mailbox);
                        }
                    }
                    else if (VerifyMailbox(domain.DomainId, mailbox.MailboxAddress, mailbox.MailboxPassword))
                    {
                        mailbox.StateId = 2;
                        var dalMailbox = new DALMailbox();
                        dalMailbox.Update(mailbox);
                    }
                }
            }
        }

        #region Internal

        /// <summary>
        /// Accepts a server certificate only when no SSL policy errors are reported.
        /// </summary>
        bool RemoteServerCertificateValidationCallback(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        #endregion
    }
}
