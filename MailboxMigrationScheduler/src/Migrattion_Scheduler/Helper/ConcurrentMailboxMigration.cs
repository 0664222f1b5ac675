/*
 * Copies one mailbox per call, on a thread-pool thread, and signals a ManualResetEvent when the
 * pass ends. Migrate reads the domain settings and then runs a fixed sequence: target creation,
 * the first notification, OAuth renewal for source and target, login checks, one-time calendar,
 * task and contact copies, and a batched mail copy over IMAP or EWS. Progress is kept in the
 * Mailbox object and in per-folder records, saved after each step, so the next pass resumes from
 * them. The private helpers test tokens with an IMAP login and exchange refresh tokens.
 */
using Google.Apis.Tasks.v1.Data;
using Google.Apis.Tasks.v1;
using Microsoft.Exchange.WebServices.Data;
using Migrator3;
using Migrator3.Helpers;
using Migrator3.Models;
using Migrattion_Scheduler.Helper;
using Migrattion_Scheduler.Models;
using Migrator_Scheduler.BusinessLayer;
using Migrator_Scheduler.DataAccessLayer;
using Migrator_Scheduler.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using S22.Imap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Data;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace Migrattion_Scheduler.Helper
{
    /// <summary>
    /// Migrates one mailbox per instance. It is built to run on a thread-pool thread; the caller
    /// waits on the ManualResetEvent passed in, which is signalled once Migrate returns or throws.
    /// </summary>
    class ConcurrentMailboxMigration
    {
        private Migrator_Scheduler.Models.Mailbox _Mailbox = null;
        private ManualResetEvent _doneEvent;
        public ConcurrentMailboxMigration(Migrator_Scheduler.Models.Mailbox mailbox, ManualResetEvent doneEvent)
        {
            // Both fields are set here and only read afterwards. Each instance serves a single
            // mailbox and a single waiting caller.
            _Mailbox = mailbox;
            _doneEvent = doneEvent;
        }

        /// <summary>
        /// The thread-pool entry point. threadContext must be a boxed int, or the cast throws
        /// before Migrate runs and the event is never set. An exception that escapes Migrate still
        /// sets the event before it leaves the thread.
        /// </summary>
        public void ThreadPoolCallback(Object threadContext)
        {
            int threadIndex = (int)threadContext;
            try
            {
                Migrate(_Mailbox);
            }
            finally
            {
                // Set runs once Migrate has returned or thrown. Moving it above Migrate would
                // release the waiting caller while the mailbox is still being processed.
                this._doneEvent.Set();
            }
        }

        /// <summary>
        /// Runs one scheduling pass for a mailbox. The steps are: create the target mailbox if
        /// needed, send the first notification, refresh source and target OAuth tokens, verify both
        /// logins, copy calendar, tasks and contacts once, copy Google contacts, calendar and tasks
        /// once, then copy mail over IMAP or EWS. Progress is saved through dalMailbox.Update and
        /// mailboxBL, so a later pass resumes where this one stopped.
        /// </summary>
        public void Migrate(Migrator_Scheduler.Models.Mailbox mailbox)
        {
            // These helpers are created fresh on every call, so concurrent threads never share
            // instances of them. The domain record supplies every server, port, URL and credential
            // setting used below.
            GooglContactsMigrator googleContactsMigrator = new GooglContactsMigrator();
            MailboxBusinessLayer mailboxBL = new MailboxBusinessLayer();
            DALMailbox dalMailbox = new DALMailbox();
            EWSHelper helper = new EWSHelper();
            var domain = mailboxBL.GetDomain(mailbox);
            var DomainIs360 = domain.Is360;
            // ConcurrentMailboxSize caps the megabytes copied in one pass. The IMAP loop compares
            // it with sizes summed as bytes / 1024 / 1024, and the EWS loop compares it with the
            // upload operation's TransferredSize.
            var sizeLimit = domain.ConcurrentMailboxSize;
            ////create new mailbox
            mailbox.Creation = mailbox.TargetMailbox == "False" && !domain.Is360;
            if (mailbox.Creation)
            {
                // The target mailbox is created only once the source login succeeds.
                var sourceVerified = mailboxBL.VerifyMailbox(domain.DomainId, mailbox.MailboxAddress, mailbox.MailboxPassword, true, false);
                if (sourceVerified)
                {
                    var result = new MailboxHelper().CreateTargetMailbox(mailbox.DomainId, mailbox);
                    if (result)
                    {
                        // TargetMailbox is set to "True" only after a successful creation. The
                        // mail branch below needs that flag on non-Office 365 domains, so a failed
                        // creation keeps the mailbox out of migration and creation is retried on
                        // every later pass.
                        mailbox.TargetMailbox = "True";
                        dalMailbox.Update(mailbox);
                    }
                    else
                    {
                        mailboxBL.AddError("Target Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Unable to create mailbox on target server.");
                    }
                }
            }
            // This if / else-if chain makes the first notification a pass of its own. While
            // SendNotification is not "True", the migration branch is skipped whether or not the
            // send succeeds. A successful send saves the flag and returns, and a failed send falls
            // to the end of the method, so the send is attempted again on the next pass.
            if (mailbox.SendNotification != "True")
            {
                bool isSuccess = mailboxBL.SendEmailNotification(mailbox.MailboxAddress, "");
                if (isSuccess)
                {
                    mailbox.SendNotification = "True";
                    dalMailbox.Update(mailbox);
                    return;
                }
            }
            else if ((!string.IsNullOrEmpty(mailbox.MailboxPassword) || domain.EnableSourceGlobalAdmin || !string.IsNullOrEmpty(mailbox.access_token)) && mailbox.IsStop != "True" && (mailbox.TargetMailbox == "True" || DomainIs360))
            {
                try
                {
                    // A PortType of "true" in any letter case turns SSL on for that side. Any
                    // other value, including an empty string, leaves SSL off. A null value would
                    // make ToUpper throw, and the outer catch would log that.
                    bool isTargetSSL = domain.TargetServerPortType.ToUpper() == "TRUE";
                    bool isSourceSSL = domain.SourceServerPortType.ToUpper() == "TRUE";

                    // On Office 365 domains the target account comes from the separate Office365
                    // fields. Otherwise the source address and password are used on the target as
                    // well.
                    string TargetEmailAddress = domain.Is360 ? mailbox.Office365MailboxAddress : mailbox.MailboxAddress;
                    string TargetPassword = domain.Is360 ? mailbox.Office365MailboxPassword : mailbox.MailboxPassword;

                    // These flags stay false unless a token passes a live IMAP login in this pass.
                    // Later steps use them to choose OAuth2 or password login and to decide
                    // whether the Google steps run.
                    bool isSourceAccessToken = false;
                    bool isTargetAccessToken = false;

                    if (!string.IsNullOrWhiteSpace(mailbox.access_token))
                    {
                        // The stored token is treated as unexpired while Created_Time plus
                        // expires_in seconds is later than now. For example, a token created at
                        // 10:00 with expires_in 3600 counts as current until 11:00. Even then it
                        // is still tested against the server, because the stored time alone does
                        // not prove the server accepts it.
                        if (mailbox.Created_Time.AddSeconds(mailbox.expires_in) > DateTime.Now)
                        {
                            isSourceAccessToken = CheckOAuthToken(domain, mailbox.MailboxAddress, mailbox.access_token, true);
                            if (!isSourceAccessToken)
                            {
                                // A rejected but unexpired token is renewed with the refresh
                                // token. The renewed token is saved only if it also passes
                                // CheckOAuthToken, so a token the server refuses is never stored.
                                // If the renewed token fails that check, the old values stay and
                                // isSourceAccessToken remains false.
                                var renewToken = RenewAccessToken(domain, mailbox.refresh_token, true);
                                if (!string.IsNullOrEmpty(renewToken.access_token))
                                {
                                    isSourceAccessToken = CheckOAuthToken(domain, mailbox.MailboxAddress, renewToken.access_token, true);
                                    if (isSourceAccessToken)
                                    {
                                        mailbox.access_token = renewToken.access_token;
                                        mailbox.expires_in = renewToken.expires_in;
                                        mailbox.Created_Time = DateTime.Now;
                                        dalMailbox.Update(mailbox);
                                    }
                                }
                                else
                                {
                                    // When renewal returns no token, the user is sent a
                                    // notification with the domain GUID, the stored token is
                                    // cleared, and StateId is set to 1. The pass still continues,
                                    // so the login check below then depends on the source password
                                    // or global admin alone.
                                    mailboxBL.SendEmailNotification(mailbox.MailboxAddress, domain.DomainGuid);
                                    mailbox.access_token = null;
                                    mailbox.expires_in = 0;
                                    // new DateTime() is DateTime.MinValue, so a cleared token can
                                    // never look unexpired. The null access_token already makes
                                    // the whitespace check above skip the block on later passes.
                                    mailbox.Created_Time = new DateTime();
                                    mailbox.StateId = 1;
                                    dalMailbox.Update(mailbox);
                                }
                            }
                        }
                        else
                        {
                            // An expired token is not tested first but renewed straight away. The
                            // handling of success and failure matches the unexpired path above.
                            var renewToken = RenewAccessToken(domain, mailbox.refresh_token, true);
                            if (!string.IsNullOrEmpty(renewToken.access_token))
                            {
                                isSourceAccessToken = CheckOAuthToken(domain, mailbox.MailboxAddress, renewToken.access_token, true);
                                if (isSourceAccessToken)
                                {
                                    mailbox.access_token = renewToken.access_token;
                                    mailbox.expires_in = renewToken.expires_in;
                                    mailbox.Created_Time = DateTime.Now;
                                    dalMailbox.Update(mailbox);
                                }
                            }
                            else
                            {
                                mailboxBL.SendEmailNotification(mailbox.MailboxAddress, domain.DomainGuid);
                                mailbox.access_token = null;
                                mailbox.expires_in = 0;
                                mailbox.Created_Time = new DateTime();
                                mailbox.StateId = 1;
                                dalMailbox.Update(mailbox);
                            }
                        }
                    }

                    // The target token goes through the same test, renew and clear sequence as the
                    // source token, with the Target fields and the Office365 address. A target
                    // renewal failure notifies the Office365 address rather than the source
                    // address.
                    if (!string.IsNullOrWhiteSpace(mailbox.TargetAccessToken))
                    {
                        if (mailbox.TargetTokenCreatedTime.AddSeconds(mailbox.TargetTokenExpireIn) > DateTime.Now)
                        {
                            isTargetAccessToken = CheckOAuthToken(domain, mailbox.Office365MailboxAddress, mailbox.TargetAccessToken, false);
                            if (!isTargetAccessToken)
                            {
                                var renewToken = RenewAccessToken(domain, mailbox.TargetRefreshToken, false);
                                if (!string.IsNullOrEmpty(renewToken.access_token))
                                {
                                    isTargetAccessToken = CheckOAuthToken(domain, mailbox.Office365MailboxAddress, renewToken.access_token, false);
                                    if (isTargetAccessToken)
                                    {
                                        mailbox.TargetAccessToken = renewToken.access_token;
                                        mailbox.TargetTokenExpireIn = renewToken.expires_in;
                                        mailbox.TargetTokenCreatedTime = DateTime.Now;
                                        dalMailbox.Update(mailbox);
                                    }
                                }
                                else
                                {
                                    mailboxBL.SendEmailNotification(mailbox.Office365MailboxAddress, domain.DomainGuid);
                                    mailbox.TargetAccessToken = null;
                                    mailbox.TargetTokenExpireIn = 0;
                                    mailbox.TargetTokenCreatedTime = new DateTime();
                                    mailbox.StateId = 1;
                                    dalMailbox.Update(mailbox);
                                }
                            }
                        }
                        else
                        {
                            var renewToken = RenewAccessToken(domain, mailbox.TargetRefreshToken, false);
                            if (!string.IsNullOrEmpty(renewToken.access_token))
                            {
                                isTargetAccessToken = CheckOAuthToken(domain, mailbox.Office365MailboxAddress, renewToken.access_token, false);
                                if (isTargetAccessToken)
                                {
                                    mailbox.TargetAccessToken = renewToken.access_token;
                                    mailbox.TargetTokenExpireIn = renewToken.expires_in;
                                    mailbox.TargetTokenCreatedTime = DateTime.Now;
                                    dalMailbox.Update(mailbox);
                                }
                            }
                            else
                            {
                                mailboxBL.SendEmailNotification(mailbox.Office365MailboxAddress, domain.DomainGuid);
                                mailbox.TargetAccessToken = null;
                                mailbox.TargetTokenExpireIn = 0;
                                mailbox.TargetTokenCreatedTime = new DateTime();
                                mailbox.StateId = 1;
                                dalMailbox.Update(mailbox);
                            }
                        }
                    }

                    // The source counts as verified if the password login works or a token passed
                    // this pass. VerifyMailbox runs first in both cases, because || evaluates left
                    // to right. If both fail, the else branch blanks the stored password and sets
                    // the mailbox back to state 1.
                    var sourceMailboxVerified = mailboxBL.VerifyMailbox(domain.DomainId, mailbox.MailboxAddress, mailbox.MailboxPassword, true, false) || isSourceAccessToken;
                    if (sourceMailboxVerified == true)
                    {
                        // The target check runs only after the source is verified. It uses the
                        // Office365 credentials on Office 365 domains and the source credentials
                        // otherwise.
                        var targetMailboxVerified = mailboxBL.VerifyMailbox(domain.DomainId, TargetEmailAddress, TargetPassword, false, false) || isTargetAccessToken;
                        if (targetMailboxVerified == true)
                        {
                            //sync calendar, tasks, contacs
                            if (!mailbox.IsATCMigrated)
                            {
                                try
                                {
                                    // GetExchangeService is treated as returning null when it
                                    // cannot connect. The error is logged here, with a specific
                                    // message, before the throw.
                                    var sourceExchangeService = helper.GetExchangeService(new ExchangeServiceModel { IsSource = true, MailboxAddress = mailbox.MailboxAddress, MailboxPassword = mailbox.MailboxPassword, EWSUrl = domain.SourceEWSurl, DomainDetails = domain });
                                    if (sourceExchangeService == null)
                                    {
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while connecting source server Exchange service. Calendar, Tasks and Contacts cannot be synced.");
                                        // An exception with the message "0" marks an error that
                                        // has already been logged. The catch blocks below test for
                                        // it, so the failure reaches the log once, not twice.
                                        throw new Exception("0");
                                    }
                                    var targetExchangeService = helper.GetExchangeService(new ExchangeServiceModel { IsSource = false, MailboxAddress = TargetEmailAddress, MailboxPassword = TargetPassword, EWSUrl = domain.TargetEWSurl, DomainDetails = domain });
                                    if (targetExchangeService == null)
                                    {
                                        mailboxBL.AddError("Mailbox Error", TargetEmailAddress, domain.DomainName, "Error occurred while connecting target server Exchange service. Calendar, Tasks and Contacts cannot be synced.");
                                        throw new Exception("0");
                                    }

                                    ATCMigrator atcMigrator = new ATCMigrator();
                                    // Calendar, tasks and contacts are copied in this order. An
                                    // exception in one of them skips the later ones, because the
                                    // catch follows all three.
                                    atcMigrator.ExchangeCalendar(sourceExchangeService, targetExchangeService, mailbox.MailboxAddress, TargetEmailAddress);
                                    atcMigrator.ExchangeTasks(sourceExchangeService, targetExchangeService, mailbox.MailboxAddress, TargetEmailAddress);
                                    atcMigrator.ExchangeContacts(sourceExchangeService, targetExchangeService, mailbox.MailboxAddress, TargetEmailAddress);
                                    mailbox.IsATCMigrated = true;
                                    dalMailbox.Update(mailbox);
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message != "0")
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Calendar, Tasks and Contacts. Error Details: " + ex.Message);
                                    // IsATCMigrated is set to true even after a failure, so this
                                    // step is never retried on a later pass. Only the logged error
                                    // shows that it did not complete.
                                    mailbox.IsATCMigrated = true;
                                    dalMailbox.Update(mailbox);
                                }
                            }
                            // Google contacts are copied only when the source server name contains
                            // "imap.gmail.com" and a source access token passed its check during
                            // this pass. A mailbox that logged in with a password skips all three
                            // Google steps.
                            if (!mailbox.IsGCMigrated && domain.SourceServer.Contains("imap.gmail.com") && isSourceAccessToken)
                            {
                                ////sync Google Contacts

                                try
                                {
                                    var listMailbox = dalMailbox.ListMailbox(new Migrator_Scheduler.Domain { DomainId = mailbox.DomainId });
                                    listMailbox.Where(a => a.StateId != 4).ToList();
                                    try
                                    {
                                        {
                                            string contactsTargetAddress = domain.Is360 ? mailbox.Office365MailboxAddress : mailbox.MailboxAddress;
                                            string contactsTargetPassword = domain.Is360 ? mailbox.Office365MailboxPassword : mailbox.MailboxPassword;
                                            // This ExchangeService is built directly from the
                                            // target address and password and the target EWS URL.
                                            // It does not go through GetExchangeService, so the
                                            // target global-admin and token settings do not apply
                                            // to it.
                                            ExchangeService TargetExchangeService = new ExchangeService();
                                            TargetExchangeService.Credentials = new WebCredentials(contactsTargetAddress, contactsTargetPassword);
                                            TargetExchangeService.Url = new Uri(domain.TargetEWSurl);

                                            // If MigrateContacts returns false, IsGCMigrated stays
                                            // false and the step runs again on the next pass. If
                                            // it throws, one of the catch blocks sets the flag to
                                            // true and the step is not tried again.
                                            var result = googleContactsMigrator.MigrateContacts(mailbox.access_token, mailbox.refresh_token, TargetExchangeService);
                                            if (result)
                                            {
                                                mailbox.IsGCMigrated = true;
                                                dalMailbox.Update(mailbox);
                                            }
                                            else
                                            {
                                                mailboxBL.AddError("API Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Contacts. Check google contacts configurations.");
                                                mailbox.IsGCMigrated = false;
                                                dalMailbox.Update(mailbox);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (ex.Message != "0")
                                            mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Contacts, Tasks & Calendar. Error Details: " + ex.Message);
                                        mailbox.IsGCMigrated = true;
                                        dalMailbox.Update(mailbox);
                                    }
                                } // END SYNC GMAIL //
                                catch (Exception ex)
                                {
                                    if (ex.Message != "0")
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Contacts, Tasks & Calendar. Error Details: " + ex.Message);
                                    mailbox.IsGCMigrated = true;
                                    dalMailbox.Update(mailbox);
                                }

                            }
                            // Google calendar copying uses the same one-time flag logic as
                            // contacts. A false result is retried on the next pass, and an
                            // exception marks the step as done.
                            if (!mailbox.IsGCalMigrated && domain.SourceServer.Contains("imap.gmail.com") && isSourceAccessToken)
                            {
                                ////Sync Google Calendar 
                                var googleCalendar = new GoogleCalendarTask();

                                var listMailbox = dalMailbox.ListMailbox(new Migrator_Scheduler.Domain { DomainId = mailbox.DomainId });
                                listMailbox.Where(a => a.StateId != 4).ToList();
                                try
                                {
                                    {
                                        try
                                        {
                                            string calendarTargetAddress = domain.Is360 ? mailbox.Office365MailboxAddress : mailbox.MailboxAddress;
                                            string calendarTargetPassword = domain.Is360 ? mailbox.Office365MailboxPassword : mailbox.MailboxPassword;
                                            ExchangeService TargetExchangeService = new ExchangeService();
                                            TargetExchangeService.Credentials = new WebCredentials(calendarTargetAddress, calendarTargetPassword);
                                            TargetExchangeService.Url = new Uri(domain.TargetEWSurl);
                                            try
                                            {
                                                // Only the current access token is passed. The
                                                // refresh token is not, unlike the contacts step.
                                                var result = googleCalendar.MigrateCalendar(TargetExchangeService, mailbox.access_token);
                                                if (result)
                                                {
                                                    mailbox.IsGCalMigrated = true;
                                                    dalMailbox.Update(mailbox);
                                                }
                                                else
                                                {
                                                    mailboxBL.AddError("API Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Calendar. Check google calendar configurations.");
                                                    mailbox.IsGCalMigrated = false;
                                                    dalMailbox.Update(mailbox);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                if (ex.Message != "0")
                                                    mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Calendar. Error Details: " + ex.Message);
                                                mailbox.IsGCalMigrated = true;
                                                dalMailbox.Update(mailbox);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message != "0")
                                                mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Calendar. Error Details: " + ex.Message);
                                            mailbox.IsGCalMigrated = true;
                                            dalMailbox.Update(mailbox);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message != "0")
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Calendar. Error Details: " + ex.Message);
                                    mailbox.IsGCalMigrated = true;
                                    dalMailbox.Update(mailbox);
                                }

                            }
                            // Google tasks follow the same flag rules: IsGTMigrated stays false
                            // after a false result and becomes true after an exception.
                            if (!mailbox.IsGTMigrated && domain.SourceServer.Contains("imap.gmail.com") && isSourceAccessToken)
                            {
                                //Sync Google Tasks

                                AppSetting app = new AppSetting();
                                var googleTasks = new GoogleCalendarTask();
                                try
                                {
                                    {
                                        try
                                        {
                                            string tasksTargetAddress = domain.Is360 ? mailbox.Office365MailboxAddress : mailbox.MailboxAddress;
                                            string tasksTargetPassword = domain.Is360 ? mailbox.Office365MailboxPassword : mailbox.MailboxPassword;
                                            ExchangeService TargetExchangeService = new ExchangeService();
                                            TargetExchangeService.Credentials = new WebCredentials(tasksTargetAddress, tasksTargetPassword);
                                            TargetExchangeService.Url = new Uri(domain.TargetEWSurl);

                                            try
                                            {
                                                var folderpath = app.GetInstalfolderpath() + "Tokens\\Tasks\\" + mailbox.MailboxId.ToString();
                                                // The tasks migration receives the target service
                                                // and the access token, and its boolean result
                                                // decides the flag.
                                                var result = googleTasks.MigrateTasks(TargetExchangeService, mailbox.access_token);
                                                if (result)
                                                {
                                                    mailbox.IsGTMigrated = true;
                                                    dalMailbox.Update(mailbox);
                                                }
                                                else
                                                {
                                                    mailboxBL.AddError("API Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Tasks. Check google tasks configurations.");
                                                    mailbox.IsGTMigrated = false;
                                                    dalMailbox.Update(mailbox);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                if (ex.Message != "0")
                                                    mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Task. Error Details: " + ex.Message);
                                                mailbox.IsGTMigrated = true;
                                                dalMailbox.Update(mailbox);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message != "0")
                                                mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Tasks. Error Details: " + ex.Message);
                                            mailbox.IsGTMigrated = true;
                                            dalMailbox.Update(mailbox);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message != "0")
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing Google Tasks. Error Details: " + ex.Message);
                                    mailbox.IsGTMigrated = true;
                                    dalMailbox.Update(mailbox);
                                }
                            }
                            // The mail copy works in one of two ways. With IMAP, messages are
                            // fetched one at a time by UID. With any other migration type, EWS
                            // folder listings drive a bulk export and upload.
                            if (domain.MigrationType == MigrationType.IMAP)
                            {
                                ImapClient sourceClient = null;
                                ImapClient targetClient = null;
                                if (isSourceSSL)
                                {
                                    // ServicePointManager settings are static and apply to the
                                    // whole process. Setting them here also changes them for every
                                    // other migration thread running at the same time.
                                    ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                    // With no working token, the client logs in with the password.
                                    // Otherwise it passes the access token using OAuth2. The SSL
                                    // and non-SSL blocks build the client the same way, and the
                                    // non-SSL block just skips the ServicePointManager settings.
                                    if (!isSourceAccessToken)
                                        sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.MailboxPassword, AuthMethod.Login, isSourceSSL);
                                    else
                                        sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.access_token, AuthMethod.OAuth2, isSourceSSL);
                                }
                                else
                                {
                                    if (!isSourceAccessToken)
                                        sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.MailboxPassword, AuthMethod.Login, isSourceSSL);
                                    else
                                        sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.access_token, AuthMethod.OAuth2, isSourceSSL);
                                }
                                if (isTargetSSL)
                                {
                                    ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                    if (!isTargetAccessToken)
                                        targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, TargetPassword, AuthMethod.Login, isTargetSSL);
                                    else
                                        targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, mailbox.TargetAccessToken, AuthMethod.OAuth2, isTargetSSL);
                                }
                                else
                                {
                                    if (!isTargetAccessToken)
                                        targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, TargetPassword, AuthMethod.Login, isTargetSSL);
                                    else
                                        targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, mailbox.TargetAccessToken, AuthMethod.OAuth2, isTargetSSL);
                                }

                                // The target folder list is read once and is not refreshed after
                                // folders are created below.
                                var sourceMailboxes = sourceClient.ListMailboxes();
                                var targetMailboxes = targetClient.ListMailboxes();

                                var records = new List<Record>();
                                foreach (var item in sourceMailboxes)
                                {
                                    // Gmail's "[Gmail]/All Mail" holds every message in the
                                    // account, so it is left out of the folder list.
                                    if (item != "[Gmail]/All Mail")
                                    {
                                        // A folder with no stored record returns null and is
                                        // dropped, so only folders that already have a record are
                                        // copied. The records carry the Priority, IgnoreSync flag
                                        // and LastEmailUID used below.
                                        var record = mailboxBL.GetRecord(mailbox.MailboxId, item);
                                        if (record != null)
                                            records.Add(record);
                                    }
                                }
                                // Folders are processed in ascending Priority. Because the
                                // per-pass caps can stop the copy early, lower Priority values get
                                // copied first.
                                records = records.OrderBy(c => c.Priority).ToList();
                                var selectedSourceMailboxes = new List<string>();
                                foreach (var item in records)
                                {
                                    try
                                    {
                                        var totalCount = sourceClient.GetMailboxesCount(item.FolderName);
                                        MailboxInfo mboxInfo = sourceClient.GetMailboxInfo(item.FolderName);

                                        // A folder is chosen only if it is not ignored and its
                                        // next UID differs from LastEmailUID + 1. For example,
                                        // LastEmailUID 41 with NextUID 42 means nothing has
                                        // arrived since, so the folder is skipped, while NextUID
                                        // 50 means new mail and the folder is chosen.
                                        if (item.IgnoreSync == false && mboxInfo.NextUID != item.LastEmailUID + 1)
                                            selectedSourceMailboxes.Add(item.FolderName);
                                        // The folder's total message count is stored even when the
                                        // folder is not chosen for copying. A folder whose count
                                        // or info call throws is logged and left out of the copy.
                                        mailboxBL.UpdateEmailsStats(mailbox.MailboxId, item.FolderName, totalCount, 0, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, item.FolderName + " Folder : " + ex.Message);
                                    }
                                }
                                // From here on, sourceMailboxes holds only the chosen folders,
                                // still in Priority order.
                                if (selectedSourceMailboxes != null)
                                    sourceMailboxes = selectedSourceMailboxes;
                                else
                                    sourceMailboxes.ToList().Clear();
                                // count limits messages per folder to 300 and is reset after each
                                // folder. totalSyncCount sums those counts for the mailbox
                                // statistics. transferredSizeSync sums megabytes across all
                                // folders and is checked against sizeLimit.
                                int count = 0;
                                int totalSyncCount = 0;
                                double transferredSizeSync = 0;
                                var refreshClient = false;
                                foreach (var item in sourceMailboxes)
                                {
                                    // These names are matched case-sensitively. They are excluded
                                    // because calendar, task and contact items are handled by the
                                    // EWS and Google steps above.
                                    if (!item.Contains("Tasks") && !item.Contains("Contacts") && !item.Contains("Calendar") && !item.Contains("[Gmail]/All Mail"))
                                    {
                                        uint lastMessageUID = 1;
                                        var sourceFolder = item;
                                        // INBOX, matched in any letter case, keeps its own name on
                                        // the target. Every other folder gets the domain's
                                        // TargetFolderPrefix, so with a prefix P, a source folder
                                        // "Sent" is written to "PSent".
                                        var targetFolder = item.ToUpper() == "INBOX" ? item : domain.TargetFolderPrefix + item;
                                        // Clients disposed after a connection error on the previous
                                        // folder's last message are reopened before this folder uses them.
                                        if (refreshClient)
                                        {
                                            // These lines reopen both clients when the previous
                                            // folder ended with a connection error that disposed
                                            // them. The credential and the auth method follow the
                                            // token flags, as at first connect.
                                            sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, isSourceAccessToken ? mailbox.access_token : mailbox.MailboxPassword, isSourceAccessToken ? AuthMethod.OAuth2 : AuthMethod.Login, isSourceSSL);
                                            targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, isTargetAccessToken ? mailbox.TargetAccessToken : TargetPassword, isTargetAccessToken ? AuthMethod.OAuth2 : AuthMethod.Login, isTargetSSL);
                                            refreshClient = false;
                                        }

                                        // The target folder is looked up without regard to case.
                                        // When it is created, the source folder's UID cursor is
                                        // reset to 0, so the new folder receives every message. If
                                        // creation fails, the error is logged and the folder is
                                        // skipped.
                                        if (!targetMailboxes.Contains(targetFolder, StringComparer.InvariantCultureIgnoreCase))
                                        {
                                            try
                                            {
                                                targetClient.CreateMailbox(targetFolder);
                                                mailboxBL.AddUpdateRecord(mailbox.MailboxId, sourceFolder, 0);
                                            }
                                            catch (Exception ex)
                                            {
                                                mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, sourceFolder + " Folder : " + ex.Message);
                                                continue;
                                            }
                                        }
                                        // The record is read again after the possible reset, so
                                        // LastEmailUID reflects it. IgnoreSync is also checked a
                                        // second time here.
                                        var record = mailboxBL.GetRecord(mailbox.MailboxId, sourceFolder);
                                        if (!record.IgnoreSync)
                                        {
                                            var failedUids = mailboxBL.GetFailedUid(mailbox.MailboxId, sourceFolder);
                                            lastMessageUID = Convert.ToUInt32(record.LastEmailUID);
                                            // Only UIDs above the saved cursor are requested. The
                                            // Seen search then lets each copy keep the read state
                                            // it has on the source.
                                            var sourceUids = sourceClient.Search(SearchCondition.GreaterThan(lastMessageUID), sourceFolder);
                                            // Each copy keeps the read flag the message has on the source.
                                            var sourceSeen = sourceClient.Search(SearchCondition.Seen(), sourceFolder);
                                            var transferedEmails = record.TransferredEmails;
                                            var transferedSize = record.TransferredSize;
                                            var successfullUids = new List<string>();
                                            var failedUidsList = new List<string>();
                                            foreach (var uid in sourceUids)
                                            {
                                                // Reaching 300 messages in this folder, or the size
                                                // cap when sizeLimit is positive, stops the folder.
                                                // Since the cursor is saved after every message, the
                                                // next pass continues at the following UID.
                                                if (count >= 300 || (sizeLimit > 0 && transferredSizeSync >= sizeLimit))
                                                    break;
                                                // This check drops any returned UID that is not
                                                // above the cursor, so the cursor only moves
                                                // forward.
                                                if (uid > lastMessageUID)
                                                {
                                                    if (refreshClient)
                                                    {
                                                        if (isSourceSSL)
                                                        {
                                                            ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                                            if (!isSourceAccessToken)
                                                                sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.MailboxPassword, AuthMethod.Login, isSourceSSL);
                                                            else
                                                                sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.access_token, AuthMethod.OAuth2, isSourceSSL);
                                                        }
                                                        else
                                                        {
                                                            if (!isSourceAccessToken)
                                                                sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.MailboxPassword, AuthMethod.Login, isSourceSSL);
                                                            else
                                                                sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.access_token, AuthMethod.OAuth2, isSourceSSL);
                                                        }
                                                        if (isTargetSSL)
                                                        {
                                                            ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                                            if (!isTargetAccessToken)
                                                                targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, TargetPassword, AuthMethod.Login, isTargetSSL);
                                                            else
                                                                targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, mailbox.TargetAccessToken, AuthMethod.OAuth2, isTargetSSL);
                                                        }
                                                        else
                                                        {
                                                            if (!isTargetAccessToken)
                                                                targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, TargetPassword, AuthMethod.Login, isTargetSSL);
                                                            else
                                                                targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, mailbox.TargetAccessToken, AuthMethod.OAuth2, isTargetSSL);
                                                        }
                                                        refreshClient = false;
                                                    }
                                                    // The counter goes up before the copy attempt, so
                                                    // failed messages also count toward the 300-message
                                                    // limit.
                                                    count = count + 1;
                                                    try
                                                    {
                                                        var flags = string.Empty;
                                                        var message = sourceClient.GetMessageEx(uid, out flags, false, sourceFolder);
                                                        var isSeen = sourceSeen.Contains(uid);
                                                        int messageSize = 0;
                                                        targetClient.StoreMessage(message, out messageSize, flags, isSeen, targetFolder);
                                                        transferedEmails++;
                                                        // Sizes are converted from bytes to megabytes and
                                                        // rounded to four places. For example, 2,097,152
                                                        // bytes adds exactly 2.0 to both the folder total
                                                        // and the pass total.
                                                        transferedSize = transferedSize + Math.Round((Convert.ToDouble(messageSize) / 1024) / 1024, 4);
                                                        transferredSizeSync = transferredSizeSync + Math.Round((Convert.ToDouble(messageSize) / 1024) / 1024, 4);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Only these errors mean the connection is lost: a
                                                        // BAD response, or a transport connection closed by
                                                        // the remote host. For them, both clients are
                                                        // disposed and refreshClient is set, so the next
                                                        // message reconnects first.
                                                        if (ex.Message.IndexOf("BAD Command", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("BAD Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                        ex.Message.Equals("Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host.") ||
                                                        ex.Message.Equals("Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host."))
                                                        {
                                                            sourceClient.Dispose();
                                                            targetClient.Dispose();
                                                            refreshClient = true;
                                                        }
                                                        // A message that fails with the null From error is
                                                        // neither logged nor added to the retry list.
                                                        // Because the cursor still moves past it, that
                                                        // message is skipped for good.
                                                        if (ex.Message != "The From property must not be null.")
                                                        {
                                                            failedUidsList.Add(uid.ToString());
                                                            mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing emails. Error Details: " + ex.Message);
                                                        }
                                                    }
                                                    // The cursor advances past every attempted UID,
                                                    // including failed ones. A failed UID is then
                                                    // retried only from the failed-UID list, not from
                                                    // the cursor. The folder statistics are saved after
                                                    // each message, so progress survives a crash during
                                                    // the copy.
                                                    mailboxBL.AddUpdateRecord(mailbox.MailboxId, sourceFolder, Convert.ToInt32(uid));
                                                    mailboxBL.UpdateEmailsStats(mailbox.MailboxId, sourceFolder, transferedEmails, transferedSize, false);
                                                }
                                            }
                                            // Earlier failures are retried after the new messages,
                                            // within the same count and size caps. A reconnect
                                            // flag left by the main loop is handled before the
                                            // first retry.
                                            foreach (var failedUid in failedUids)
                                            {
                                                if (count >= 300 || (sizeLimit > 0 && transferredSizeSync >= sizeLimit))
                                                    break;
                                                if (refreshClient)
                                                {
                                                    if (isSourceSSL)
                                                    {
                                                        ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                                        if (!isSourceAccessToken)
                                                            sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.MailboxPassword, AuthMethod.Login, isSourceSSL);
                                                        else
                                                            sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.access_token, AuthMethod.OAuth2, isSourceSSL);
                                                    }
                                                    else
                                                    {
                                                        if (!isSourceAccessToken)
                                                            sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.MailboxPassword, AuthMethod.Login, isSourceSSL);
                                                        else
                                                            sourceClient = new ImapClient(domain.SourceServer, domain.SourceServerPort, mailbox.MailboxAddress, mailbox.access_token, AuthMethod.OAuth2, isSourceSSL);
                                                    }
                                                    if (isTargetSSL)
                                                    {
                                                        ServicePointManager.ServerCertificateValidationCallback = RemoteServerCertificateValidationCallback;
                                                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                                                        if (!isTargetAccessToken)
                                                            targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, TargetPassword, AuthMethod.Login, isTargetSSL);
                                                        else
                                                            targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, mailbox.TargetAccessToken, AuthMethod.OAuth2, isTargetSSL);
                                                    }
                                                    else
                                                    {
                                                        if (!isTargetAccessToken)
                                                            targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, TargetPassword, AuthMethod.Login, isTargetSSL);
                                                        else
                                                            targetClient = new ImapClient(domain.TargetServer, domain.TargetServerPort, TargetEmailAddress, mailbox.TargetAccessToken, AuthMethod.OAuth2, isTargetSSL);
                                                    }
                                                    refreshClient = false;
                                                }
                                                try
                                                {
                                                    // An empty entry in the stored list is treated as
                                                    // done, so it is removed when the list is saved.
                                                    // Here, unlike the main loop, count goes up only on
                                                    // a successful copy.
                                                    if (failedUid != "")
                                                    {
                                                        var flags = string.Empty;
                                                        var message = sourceClient.GetMessageEx(Convert.ToUInt32(failedUid), out flags, false, sourceFolder);
                                                        var isSeen = sourceSeen.Contains(Convert.ToUInt32(failedUid));
                                                        int messageSize = 0;
                                                        targetClient.StoreMessage(message, out messageSize, flags, isSeen, targetFolder);
                                                        successfullUids.Add(failedUid);
                                                        count = count + 1;
                                                        transferedEmails++;
                                                        transferedSize = transferedSize + Math.Round((Convert.ToDouble(messageSize) / 1024) / 1024, 4);
                                                        transferredSizeSync = transferredSizeSync + Math.Round((Convert.ToDouble(messageSize) / 1024) / 1024, 4);
                                                    }
                                                    else
                                                    {
                                                        successfullUids.Add(failedUid);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (ex.Message.IndexOf("BAD Command", StringComparison.OrdinalIgnoreCase) >= 0 || ex.Message.IndexOf("BAD Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                        ex.Message.Equals("Unable to write data to the transport connection: An existing connection was forcibly closed by the remote host.") ||
                                                        ex.Message.Equals("Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host."))
                                                    {
                                                        sourceClient.Dispose();
                                                        targetClient.Dispose();
                                                        refreshClient = true;
                                                    }
                                                    if (ex.Message != "The From property must not be null.")
                                                    {
                                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing emails. Error Details: " + ex.Message);
                                                    }
                                                }
                                                // The cursor moves only when a retried UID is above
                                                // it. For example, with the cursor at 120, retrying
                                                // UID 95 leaves it at 120, so a retry never moves
                                                // the cursor backwards.
                                                if (failedUid != "")
                                                {
                                                    if (Convert.ToInt32(failedUid) > lastMessageUID)
                                                        mailboxBL.AddUpdateRecord(mailbox.MailboxId, sourceFolder, Convert.ToInt32(failedUid));
                                                    mailboxBL.UpdateEmailsStats(mailbox.MailboxId, sourceFolder, transferedEmails, transferedSize, false);
                                                }
                                            }
                                            // The stored list is rebuilt from three parts: drop
                                            // UIDs that succeeded on retry, add the failures from
                                            // this pass, then save. For example, a stored list
                                            // ["95","97"] where 95 succeeds and new UID 130 fails
                                            // becomes ["97","130"]. A retry that fails again stays
                                            // in the list.
                                            foreach (var retriedUid in successfullUids)
                                            {
                                                failedUids.Remove(retriedUid);
                                            }

                                            foreach (var newFailedUid in failedUidsList)
                                            {
                                                failedUids.Add(newFailedUid);
                                            }

                                            mailboxBL.AddFailedUid(mailbox.MailboxId, sourceFolder, failedUids);
                                            // Resetting count here makes the 300-message limit
                                            // apply to each folder separately. The size total is
                                            // not reset and keeps limiting the whole pass.
                                            totalSyncCount = totalSyncCount + count;
                                            count = 0;
                                        }
                                    }
                                }
                                // After the IMAP loop the mailbox is set to state 3, and the pass
                                // size and count are added to its statistics before both clients
                                // are closed.
                                mailboxBL.UpdateMailbox(mailbox, 3);
                                mailboxBL.UpdateMailboxStats(mailbox, transferredSizeSync, totalSyncCount);
                                transferredSizeSync = 0;
                                sourceClient.Dispose();
                                targetClient.Dispose();
                            }
                            else
                            {
                                try
                                {
                                    var sourceExchangeService = helper.GetExchangeService(new ExchangeServiceModel { MailboxPassword = mailbox.MailboxPassword, MailboxAddress = mailbox.MailboxAddress, EWSUrl = domain.SourceEWSurl, IsSource = true, DomainDetails = domain });
                                    var targetExchangeService = helper.GetExchangeService(new ExchangeServiceModel { MailboxAddress = TargetEmailAddress, MailboxPassword = TargetPassword, IsSource = false, EWSUrl = domain.TargetEWSurl, DomainDetails = domain });
                                    // If either service is missing, the target failure message is
                                    // chosen first, even when both services are missing.
                                    if (sourceExchangeService == null || targetExchangeService == null)
                                    {
                                        var reason = targetExchangeService == null ? "Error occurred while connecting target server Exchange service. Emails cannot be synced." : "Error occurred while connecting source server Exchange service. Emails cannot be synced.";
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, reason);
                                        throw new Exception("0");
                                    }

                                    var getSourceFolders = helper.GetMailboxFolders(sourceExchangeService, mailbox.MailboxAddress, true);
                                    var getTargetFolders = helper.GetMailboxFolders(targetExchangeService, TargetEmailAddress, true);
                                    if (!getSourceFolders.IsSuccess || !getTargetFolders.IsSuccess)
                                    {
                                        var reason = !getSourceFolders.IsSuccess ? "Error occurred while getting source mailbox folders. Error Details: " + getSourceFolders.ErrorReason : ("Error occurred while getting target mailbox folders. Error Details: " + getTargetFolders.ErrorReason);
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, reason);
                                        throw new Exception("0");
                                    }

                                    //filter list for mailboxes that doesnot exist in target
                                    var missingFolders = getSourceFolders.FoldersPathInfo.Where(c => getTargetFolders.FoldersPathInfo.All(z => z.ActualPath != c.ActualPath)).ToList();
                                    missingFolders.RemoveAll(c => c.ActualPath.ToUpper().Contains("TASKS") || c.ActualPath.ToUpper().Contains("CONTACTS") || c.ActualPath.ToUpper().Contains("CALENDAR"));
                                    var delimiter = helper.GetFolderSeparatorDelimiter();
                                    //create folders

                                    if (missingFolders.Any())
                                    {
                                        // A single FolderParams object is reused, so DisplayName
                                        // and SubFolderList are overwritten for every missing
                                        // folder before each CreateFolders call.
                                        var folderParamsModel = new FolderParams { ExchangeService = targetExchangeService, IsSubFolder = false, FolderId = null, MailboxAddress = TargetEmailAddress };
                                        foreach (var folder in missingFolders)
                                        {
                                            // A nested path is split into its first part as
                                            // DisplayName and the rest as SubFolderList. For
                                            // example, "A/B/C" with delimiter "/" gives
                                            // DisplayName "A" and SubFolderList ["B","C"].
                                            if (folder.ActualPath.Contains(delimiter))
                                            {
                                                folderParamsModel.SubFolderList = folder.ActualPath.Split(new string[] { delimiter }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                                folderParamsModel.DisplayName = folderParamsModel.SubFolderList.FirstOrDefault();
                                                folderParamsModel.SubFolderList.Remove(folderParamsModel.DisplayName);
                                            }
                                            else
                                            {
                                                folderParamsModel.DisplayName = folder.ActualPath;
                                                folderParamsModel.SubFolderList.Clear();
                                            }
                                            helper.CreateFolders(folderParamsModel);
                                        }
                                        // The target folders are listed again after creation, so
                                        // the new folders appear in commonFolders and their ids
                                        // can be found below.
                                        getTargetFolders = helper.GetMailboxFolders(targetExchangeService, TargetEmailAddress, true);
                                    }

                                    // Only folders present on both sides are copied. Each one
                                    // needs a stored record, keyed by its path with the server
                                    // delimiter replaced by "/".
                                    var commonFolders = getSourceFolders.FoldersPathInfo.Where(c => getTargetFolders.FoldersPathInfo.Any(z => z.ActualPath == c.ActualPath)).ToList();
                                    var folderRecords = new List<Record>();
                                    foreach (var item in commonFolders)
                                    {
                                        // Records key folders with "/" whatever the server's
                                        // delimiter is. The getFolderPath lookup below has to use
                                        // the same conversion.
                                        var folder = item.ActualPath.Replace(delimiter, "/");
                                        var record = mailboxBL.GetRecord(mailbox.MailboxId, folder);
                                        if (record != null)
                                            folderRecords.Add(record);

                                    }
                                    // Records are sorted by ascending Priority, as in the IMAP
                                    // branch, so the size cap cuts off the folders with higher
                                    // Priority values.
                                    folderRecords = folderRecords.OrderBy(c => c.Priority).ToList();


                                    double transferredSizeSync = 0;
                                    foreach (var folderRecord in folderRecords)
                                    {
                                        // The pass total is checked against ConcurrentMailboxSize
                                        // before each folder. A folder that is already under way
                                        // is bounded through the SizeLimit and SizeTransferred
                                        // values passed to GetFolderEmails.
                                        if (transferredSizeSync >= domain.ConcurrentMailboxSize)
                                            break;
                                        if (!folderRecord.IgnoreSync && !folderRecord.FolderName.ToUpper().Contains("TASKS") && !folderRecord.FolderName.ToUpper().Contains("CONTACTS") && !folderRecord.FolderName.ToUpper().Contains("CALENDAR"))
                                        {
                                            var getFolderPath = commonFolders.SingleOrDefault(c => c.ActualPath.Replace(delimiter, "/") == folderRecord.FolderName);
                                            // JsonPath is a JSON list of FolderInfo entries, and
                                            // the last entry's FolderId is taken as this folder's
                                            // id.
                                            var sourceFolderId = JsonConvert.DeserializeObject<List<FolderInfo>>(getFolderPath.JsonPath).LastOrDefault().FolderId;

                                            var getSourceEmails = helper.GetFolderEmails(new FolderEmailParams { FolderId = sourceFolderId, SizeLimit = domain.ConcurrentMailboxSize, SizeTransferred = transferredSizeSync }, sourceExchangeService);
                                            if (!getSourceEmails.IsSuccess)
                                            {
                                                mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Failed to get folder emails. Error Details: " + getSourceEmails.ErrorReason);
                                            }
                                            else
                                            {
                                                //update total email stats
                                                if (getSourceEmails.TotalEmailCount > folderRecord.TotalEmails)
                                                {
                                                    mailboxBL.UpdateEmailsStats(mailbox.MailboxId, folderRecord.FolderName, getSourceEmails.TotalEmailCount, 0, true);
                                                }

                                                if (getSourceEmails.Emails.Any())
                                                {
                                                    // With source global admin enabled, the export uses
                                                    // the domain's admin EWS account instead of the
                                                    // user's password. Upload does the same for each
                                                    // side separately.
                                                    var exportEmailOperation = helper.ExportItemsOperation(new ExportItemOperationParams
                                                    {
                                                        Emails = getSourceEmails.Emails,
                                                        EWSUrl = domain.SourceEWSurl,
                                                        Username = domain.EnableSourceGlobalAdmin ? domain.EWSSourceServerEmail : mailbox.MailboxAddress,
                                                        Password = domain.EnableSourceGlobalAdmin ? domain.EWSSourceServerPassword : mailbox.MailboxPassword
                                                    });

                                                    // Errors for single emails are logged even when the
                                                    // export as a whole succeeds.
                                                    foreach (var exportError in exportEmailOperation.ExportEmailErrors)
                                                    {
                                                        mailboxBL.AddError("Email Export Error", mailbox.MailboxAddress, domain.DomainName, exportError.ResponseCode + "\n" + exportError.ErrorDesc);
                                                    }
                                                    if (!exportEmailOperation.IsSuccess)
                                                    {
                                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Failed to export emails. Error Details: " + exportEmailOperation.ErrorReason);
                                                    }
                                                    else
                                                    {
                                                        // The target folder is found by the same ActualPath
                                                        // as the source folder, and its id is read from the
                                                        // last entry in its JsonPath.
                                                        var targetFolderId = JsonConvert.DeserializeObject<List<FolderInfo>>(getTargetFolders.FoldersPathInfo.SingleOrDefault(c => c.ActualPath == getFolderPath.ActualPath).JsonPath).LastOrDefault().FolderId;
                                                        var uploadEmailsOperation = helper.UploadItemsOperation(new ImportItemOperationParams
                                                        {
                                                            ExportedXML = exportEmailOperation.ExportedResult,
                                                            TargetFolderId = targetFolderId,
                                                            TargetUsername = domain.EnableTargetGlobalAdmin ? domain.EWSTargetServerEmail : TargetEmailAddress,
                                                            TargetPassword = domain.EnableTargetGlobalAdmin ? domain.EWSTargetServerPassword : TargetPassword,
                                                            SourceUsername = domain.EnableSourceGlobalAdmin ? domain.EWSSourceServerEmail : mailbox.MailboxAddress,
                                                            SourcePassword = domain.EnableSourceGlobalAdmin ? domain.EWSSourceServerPassword : mailbox.MailboxPassword,
                                                            TargetEWSUrl = domain.TargetEWSurl,
                                                            SourceEWSUrl = domain.SourceEWSurl,
                                                            ExportedEmails = exportEmailOperation.ExportedEmails
                                                        });
                                                        //UPDATE TOTAL ITEMS TRANSFERRED
                                                        mailboxBL.UpdateEmailsStats(mailbox.MailboxId, folderRecord.FolderName, folderRecord.TransferredEmails + uploadEmailsOperation.TransferredEmails, folderRecord.TransferredSize + uploadEmailsOperation.TransferredSize, false, folderRecord.TotalFailedEmails + uploadEmailsOperation.FailedEmails);

                                                        mailboxBL.UpdateMailboxStats(mailbox, uploadEmailsOperation.TransferredSize, uploadEmailsOperation.TransferredEmails);

                                                        foreach (var uploadError in uploadEmailsOperation.EWSEmailExceptions)
                                                        {
                                                            mailboxBL.AddError("Email Upload Error", mailbox.MailboxAddress, domain.DomainName, uploadError.ResponseCode + "\n" + uploadError.ErrorDesc);
                                                        }
                                                        // A failed upload throws the "0" sentinel. That ends
                                                        // every remaining folder and skips setting state 3,
                                                        // and the error is logged just once.
                                                        if (!uploadEmailsOperation.IsSuccess)
                                                        {
                                                            mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Failed to migrate emails. Error Details: " + uploadEmailsOperation.ErrorReason);
                                                            throw new Exception("0");
                                                        }
                                                        // Only the uploaded size counts toward the cap, so
                                                        // folders that failed or were skipped do not use up
                                                        // the pass budget.
                                                        transferredSizeSync = transferredSizeSync + uploadEmailsOperation.TransferredSize;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // State 3 is set only when every folder finished without an
                                    // exception.
                                    mailboxBL.UpdateMailbox(mailbox, 3);
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message != "0")
                                        mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing emails. Error Details: " + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            // After a target login failure, Office365MailboxPassword is blanked
                            // and StateId is set to 1.
                            mailboxBL.AddError("Target Mailbox Error", TargetEmailAddress, domain.DomainName, "Wrong credentials.");
                            mailbox.Office365MailboxPassword = "";
                            mailboxBL.UpdateMailbox(mailbox, 1);
                        }
                    }
                    else
                    {
                        // After a source login failure, the stored source password is blanked and
                        // StateId is set to 1.
                        mailboxBL.AddError("Source Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Wrong credentials.");
                        mailbox.MailboxPassword = "";
                        mailboxBL.UpdateMailbox(mailbox, 1);
                    }
                }
                catch (Exception ex)
                {
                    // This catch gets any exception the inner handlers do not catch, such as an
                    // IMAP connect or folder-list failure. Those exceptions carry real messages,
                    // not the "0" sentinel.
                    mailboxBL.AddError("Mailbox Error", mailbox.MailboxAddress, domain.DomainName, "Error occurred while syncing emails. Error Details: " + ex.Message);
                }
            }
            else if (string.IsNullOrEmpty(mailbox.MailboxPassword) && !domain.EnableSourceGlobalAdmin && string.IsNullOrEmpty(mailbox.access_token))
            {
                mailboxBL.UpdateMailbox(mailbox, 1);
            }
        }

        private bool RemoteServerCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A server certificate is accepted only when SslPolicyErrors reports no error.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// A token passes only if a full IMAP OAuth2 connection to the matching server, with its
        /// port and SSL setting, succeeds and logs out. Any exception on the way, a rejected token
        /// included, gives false.
        /// </summary>
        private bool CheckOAuthToken(Migrator_Scheduler.Domain domain, string mailboxAddress, string accessToken, bool isSource)
        {
            try
            {
                using (var imapClient = new ImapClient(isSource ? domain.SourceServer : domain.TargetServer, isSource ? domain.SourceServerPort : domain.TargetServerPort, mailboxAddress, accessToken, AuthMethod.OAuth2, isSource ? domain.SourceServerPortType.ToUpper() == "TRUE" : domain.TargetServerPortType.ToUpper() == "TRUE"))
                    imapClient.Logout();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Every failure, whether in settings lookup, discovery, the HTTP call or parsing, returns
        /// an empty TokenResponse. Callers read its empty access_token as a failed renewal.
        /// </summary>
        private Migrator_Scheduler.Models.TokenResponse RenewAccessToken(Migrator_Scheduler.Domain domain, string refreshToken, bool isSource)
        {
            try
            {
                string clientId = "";
                string clientSecret = "";
                string scope = "";
                string discoveryDocumentUri = "";
                string additionalScope = "";
                if (isSource)
                {
                    // The OAuth settings are a JSON list of key/value pairs from the domain. The
                    // four values are found by exact key name, and a missing key makes the lookup
                    // throw into the catch.
                    var details = DeserializeDetails(domain.SourceServerOAuthSettings);
                    if (details != null)
                    {
                        clientId = details.FirstOrDefault(a => a.Key == "ClientID").Value.ToString();
                        clientSecret = details.FirstOrDefault(a => a.Key == "Client Secret").Value.ToString();
                        discoveryDocumentUri = details.FirstOrDefault(a => a.Key == "Discovery Document URI").Value.ToString();
                        additionalScope = details.FirstOrDefault(a => a.Key == "Additional Scopes").Value.ToString();
                    }
                }
                else
                {
                    var details = DeserializeDetails(domain.TargetServerOAuthSettings);
                    if (details != null)
                    {
                        clientId = details.FirstOrDefault(a => a.Key == "ClientID").Value.ToString();
                        clientSecret = details.FirstOrDefault(a => a.Key == "Client Secret").Value.ToString();
                        discoveryDocumentUri = details.FirstOrDefault(a => a.Key == "Discovery Document URI").Value.ToString();
                        additionalScope = details.FirstOrDefault(a => a.Key == "Additional Scopes").Value.ToString();
                    }
                }

                // The token endpoint is read from the discovery document on every renewal. An
                // unreachable document throws into the catch below.
                string tokenEndpoint = GetTokenEndpoint(discoveryDocumentUri);
                // Only the first space-separated scope that contains "All" is sent. For example,
                // "x y.All z" gives "y.All", and no match gives null.
                scope = additionalScope.Split(' ').ToList().FirstOrDefault(a => a.Contains("All"));

                var client = new HttpClient();
                var values = new Dictionary<string, string>
                {
                    { "client_id", clientId },
                    { "client_secret", clientSecret },
                    { "refresh_token", refreshToken },
                    { "grant_type", "refresh_token" },
                    { "scope", scope }
                };
                // The refresh-token grant is posted as form fields. .Result blocks this worker
                // thread until the token server responds.
                var response = client.PostAsync(tokenEndpoint, new FormUrlEncodedContent(values)).Result;
                if (response.IsSuccessStatusCode)
                {
                    // A success response is parsed into TokenResponse. Its access_token and
                    // expires_in are what the token step saves.
                    return JsonConvert.DeserializeObject<Migrator_Scheduler.Models.TokenResponse>(response.Content.ReadAsStringAsync().Result);
                }
                else
                    return new Migrator_Scheduler.Models.TokenResponse();
            }
            catch (Exception)
            {
                return new Migrator_Scheduler.Models.TokenResponse();
            }
        }

        private string GetTokenEndpoint(string discoveryDocumentUrl)
        {
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                // EnsureSuccessStatusCode throws on a non-success status. The exception is not
                // caught here and reaches RenewAccessToken's catch.
                HttpResponseMessage responseMessage = httpClient.GetAsync(discoveryDocumentUrl).Result;
                responseMessage.EnsureSuccessStatusCode();

                var configuration = JsonConvert.DeserializeObject<Migrator_Scheduler.Models.TokenConfiguration>(responseMessage.Content.ReadAsStringAsync().Result);
                return configuration.TokenEndpoint;
            }
        }

        private IList<DetailKeyValuePairModel> DeserializeDetails(string details)
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                // JavaScriptSerializer reads the settings string as a list of
                // DetailKeyValuePairModel. Text that cannot be parsed gives an empty list instead
                // of an exception.
                var result = serializer.Deserialize<IList<DetailKeyValuePairModel>>(details);
                return result;
            }
            catch
            {
                return new List<DetailKeyValuePairModel>();
            }
        }
    }
}
