/*
 * Integration tests for IMAP migration passes against the WebApp fixture's mail servers. Accounts
 * are added with Servers("adduser", ...) and mail is put into source folders. A domain and its
 * mailboxes are stored with PassDomain and ImapMailbox, and WebApp.SchedulerPass runs the
 * scheduler for that domain. Assertions then read target folders over IMAP, the email-record and
 * mailbox rows, domain state and stats, logged errors, the admin site's JSON and delivered notice
 * mail. Several tests change rows or settings between two passes to check what the next pass
 * resumes, skips or retries; the Sched alias reaches the scheduler assembly's own business layer.
 */
extern alias scheduler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using Migrator3.BusinessLayer;
using Xunit;
using Sched = scheduler::Migrator_Scheduler.BusinessLayer;

namespace Migrator.Tests
{
    [Collection("web")]
    public class ImapMigrationTests
    {
        private readonly WebApp _app;

        public ImapMigrationTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void APassCopiesMailFolderByFolderAndTheMailboxListShowsIt()
        {
            _app.Servers("adduser", "ann@copy.test", "pw1");
            _app.Servers("adduser", "ann@target.test", "pw2");
            var source = _app.Imap("ann@copy.test", "pw1");
            // "first" is stored seen and "second" with size 30000; the expected target subjects
            // list the seen one as "first*".
            WebApp.Put(source, "INBOX", "first", seen: true);
            WebApp.Put(source, "INBOX", "second", size: 30000);
            WebApp.Put(source, "Work", "report");
            WebApp.Put(source, "Skip", "old");
            // TargetFolderPrefix "Old/" places Work and Skip under Old/ on the target while INBOX
            // keeps its name, as the asserts below show.
            var id = _app.PassDomain("copy.test", true, d => d.TargetFolderPrefix = "Old/");
            // Sets the source and target credentials; the returned id is used for the email-record
            // lookups.
            var mailboxId = _app.ImapMailbox(id, "ann@copy.test", "pw1", m => { m.Office365MailboxAddress = "ann@target.test"; m.Office365MailboxPassword = "pw2"; });
            WebApp.SchedulerPass(id);

            var browser = _app.Admin();
            // The Skip record exists after the first pass; SetIgnoreSync with 1 marks it before
            // the second pass.
            var skip = new EmailRecordBusinessLayer().EmailsRecords_List(mailboxId).Single(r => r.FolderName == "Skip");
            Assert.Contains("true", WebApp.Post(browser, "/Mailbox/SetIgnoreSync", "ignoreSync", "1", "recordId", skip.RecordId.ToString()));
            WebApp.Put(source, "INBOX", "third");
            // New mail goes into both INBOX and Skip, but only INBOX's may arrive on the target.
            WebApp.Put(source, "Skip", "new");
            WebApp.SchedulerPass(id);

            var target = _app.Imap("ann@target.test", "pw2");
            Assert.Equal(new[] { "first*", "second", "third" }, WebApp.Subjects(target, "INBOX"));
            Assert.Equal(new[] { "report" }, WebApp.Subjects(target, "Old/Work"));
            Assert.Equal(new[] { "old" }, WebApp.Subjects(target, "Old/Skip"));
            var records = new EmailRecordBusinessLayer().EmailsRecords_List(mailboxId).ToDictionary(r => r.FolderName);
            // INBOX after two passes: UIDs 1 to 3, all three counted and transferred.
            Assert.Equal(new[] { 3, 3, 3 }, new[] { records["INBOX"].LastEmailUID, records["INBOX"].TotalEmails, records["INBOX"].TransferredEmails });
            // Skip still counts its new message (total 2) while last UID and transferred stay at
            // 1, so ignoring a folder stops copying but not counting.
            Assert.Equal(new[] { 1, 2, 1 }, new[] { records["Skip"].LastEmailUID, records["Skip"].TotalEmails, records["Skip"].TransferredEmails });
            Assert.True(records["INBOX"].TransferredSize > 0);
            Assert.Equal(3, WebApp.FindMailbox("ann@copy.test").StateId);
            Assert.Equal(8, new DomainBusinessLayer().GetDomain(id).StateId);
            // Domain stats sum the transfers: 3 in INBOX + 1 in Work + 1 in Skip = 5.
            Assert.Equal(5, new DomainBusinessLayer().GetDomainStats(id, DateTime.Now).TransferredEmails);
            var list = WebApp.Get(browser, "/Mailbox/LoadMailbox?id=" + id + "&page=1&pageSize=10");
            Assert.Contains("\"StateName\":\"Syncing\"", list);
            // The list's JSON field is spelled TranferedEmails and must read 100 for this mailbox.
            Assert.Contains("\"TranferedEmails\":100", list);
        }

        [Fact]
        public void FirstPassesCreateTheTargetOnExchangeAndSendTheNoticeBeforeAnythingElse()
        {
            _app.Servers("adduser", "bob@create.test", "pw3");
            _app.Servers("adduser", "cy@create.test", "pw4");
            _app.ExchangeMailbox("127.0.0.1", "admin@create.test", "admin-pw");
            // The second mailbox already exists on the local Exchange host with another password,
            // so creating it fails and its TargetMailbox stays "False".
            _app.ExchangeMailbox("127.0.0.1", "cy@create.test", "taken");
            // Both mailboxes start with TargetMailbox and SendNotification "False"; the domain
            // carries the Exchange admin login and an OU path used when the pass creates targets.
            var id = _app.PassDomain("create.test", false, d => { d.TargetExchangeUserName = "admin@create.test"; d.TargetExchangePassword = "admin-pw"; d.TargetExchangeOuPath = "OU=Moved"; });
            var bob = _app.ImapMailbox(id, "bob@create.test", "pw3", m => { m.TargetMailbox = "False"; m.SendNotification = "False"; });
            _app.ImapMailbox(id, "cy@create.test", "pw4", m => { m.TargetMailbox = "False"; m.SendNotification = "False"; });

            _app.SmtpSettings();
            // Overwrites the port with 1 after SmtpSettings, so sending the notice fails on the
            // first pass; the next SmtpSettings call restores working settings.
            WebApp.Sql("UPDATE tblConfig SET Value = @0 WHERE Name = @1", "1", "SMTPport");
            WebApp.SchedulerPass(id);
            // bob's new target mailbox gets the source password pw3.
            Assert.Equal("pw3", File.ReadAllText(Path.Combine(_app.RunDir, "exchange", "127.0.0.1", "bob@create.test", ".password")));
            // Target creation is recorded as "True" even though the notice failed, which leaves
            // SendNotification "False" for the next pass to send.
            Assert.Equal(new[] { "True", "False" }, new[] { WebApp.FindMailbox("bob@create.test").TargetMailbox, WebApp.FindMailbox("bob@create.test").SendNotification });
            Assert.Equal("False", WebApp.FindMailbox("cy@create.test").TargetMailbox);
            Assert.Contains("Target Mailbox Error: cy@create.test", _app.ErrorsOf("create.test"));
            // The notice failure is logged under "-" rather than under the domain name.
            Assert.Contains("Notification Email Error: -", _app.ErrorsOf("-"));

            _app.SmtpSettings();
            WebApp.SchedulerPass(id);
            var mail = _app.MailTo("bob@create.test");
            Assert.Contains(WebApp.NoticeText(false, "bob@create.test", _app.Url), mail);
            Assert.Contains("From: migrator@example.test", mail);
            Assert.Equal("True", WebApp.FindMailbox("bob@create.test").SendNotification);
            // StateId 2 and no email records: the second pass sent the notice but created no
            // records.
            Assert.Equal(2, WebApp.FindMailbox("bob@create.test").StateId);
            Assert.Empty(new EmailRecordBusinessLayer().EmailsRecords_List(bob));
        }

        [Fact]
        public void PassesSetTheMailboxAndDomainStatesByLoginAndSkipStoppedAndCompletedMailboxes()
        {
            // ConcurrentMailboxes is 2; a pass over a domain with no mailboxes must leave it in
            // state 5.
            var id = _app.PassDomain("states.test", true, d => d.ConcurrentMailboxes = 2);
            WebApp.SchedulerPass(id);
            Assert.Equal(5, new DomainBusinessLayer().GetDomain(id).StateId);

            _app.Servers("adduser", "wrong@states.test", "right");
            // Password "typo" fails the login for an account added with "right"; the domain then
            // gets state 6, MailboxPassword becomes null and a source error is logged.
            _app.ImapMailbox(id, "wrong@states.test", "typo");
            WebApp.SchedulerPass(id);
            Assert.Equal(6, new DomainBusinessLayer().GetDomain(id).StateId);
            Assert.Null(WebApp.FindMailbox("wrong@states.test").MailboxPassword);
            Assert.Contains("Source Mailbox Error: wrong@states.test", _app.ErrorsOf("states.test"));

            foreach (var user in new[] { "ok", "stop", "done", "badtarget" })
            {
                _app.Servers("adduser", user + "@states.test", "pw-" + user);
                _app.Servers("adduser", user + "@states-target.test", "pw-" + user);
                // "done" gets a null password and StateId 4, the others start at 1, and badtarget
                // gets a wrong target password.
                _app.ImapMailbox(id, user + "@states.test", user == "done" ? null : "pw-" + user, m =>
                {
                    m.Office365MailboxAddress = user + "@states-target.test";
                    m.Office365MailboxPassword = user == "badtarget" ? "typo" : "pw-" + user;
                    m.StateId = user == "done" ? 4 : 1;
                });
            }
            // Stops the "stop" mailbox through the admin site, by mailbox id, before the pass.
            Assert.Contains("true", WebApp.Get(_app.Admin(), "/Mailbox/StopSyncing/" + WebApp.FindMailbox("stop@states.test").MailboxId));
            WebApp.SchedulerPass(id);
            // Expected states after the pass: ok 3, stop 2, done 4, badtarget 1, wrong 1.
            Assert.Equal(new[] { 3, 2, 4, 1, 1 }, new[] { "ok", "stop", "done", "badtarget", "wrong" }.Select(u => WebApp.FindMailbox(u + "@states.test").StateId));
            // A failed target login clears the stored target password and logs the target address.
            Assert.Null(WebApp.FindMailbox("badtarget@states.test").Office365MailboxPassword);
            Assert.Contains("Target Mailbox Error: badtarget@states-target.test", _app.ErrorsOf("states.test"));
            // Domain state is 7 here, against 5 with no mailboxes and 6 with only a failed login.
            Assert.Equal(7, new DomainBusinessLayer().GetDomain(id).StateId);
            Assert.Empty(new EmailRecordBusinessLayer().EmailsRecords_List(WebApp.FindMailbox("stop@states.test").MailboxId));
            // Only ok gets an email record; stop gets none.
            Assert.Single(new EmailRecordBusinessLayer().EmailsRecords_List(WebApp.FindMailbox("ok@states.test").MailboxId));
        }

        [Fact]
        public void ExpiredTokensAreRenewedAtTheProviderAndThoseItRefusesAreClearedAndTheirOwnersMailed()
        {
            // OAuth settings JSON whose discovery document is on the fixture's local OAuth port;
            // source and target both use it.
            var settings = "[{\"Key\":\"ClientID\",\"Value\":\"migrator\"},{\"Key\":\"Client Secret\",\"Value\":\"secret\"},{\"Key\":\"Discovery Document URI\",\"Value\":\"http://127.0.0.1:"
                + _app.OAuthPort + "/.well-known/openid-configuration\"},{\"Key\":\"Additional Scopes\",\"Value\":\"openid offline_access IMAP.AccessAsUser.All\"}]";
            var id = _app.PassDomain("token.test", true, d => { d.SourceServerOAuthSettings = settings; d.TargetServerOAuthSettings = settings; });
            _app.Servers("adduser", "fay@token.test", "pw9");
            _app.Servers("adduser", "fay@token-target.test", "pw10");
            WebApp.Put(_app.Imap("fay@token.test", "pw9"), "INBOX", "by token");
            // Only fay is signed in at the provider; the asserts below show eve's tokens cleared.
            _app.ProviderSignIn("fay@token.test");
            _app.ImapMailbox(id, "fay@token.test", null, m =>
            {
                m.Office365MailboxAddress = "fay@token-target.test";
                m.Office365MailboxPassword = "pw10";
                m.access_token = "at-fay@token.test";
                m.refresh_token = "rt-fay@token.test";
                // A 60-second lifetime with Created_Time an hour back makes fay's token expired.
                m.expires_in = 60;
                m.Created_Time = DateTime.Now.AddHours(-1);
            });
            _app.ImapMailbox(id, "eve@token.test", null, m =>
            {
                m.Office365MailboxAddress = "eve@token-target.test";
                m.access_token = "at-eve";
                m.refresh_token = "rt-eve";
                // eve's source token (3600 s, created two hours ago) is expired, while her target
                // token was created now with 3600 s.
                m.expires_in = 3600;
                m.Created_Time = DateTime.Now.AddHours(-2);
                m.TargetAccessToken = "at-eve-target";
                m.TargetRefreshToken = "rt-eve-target";
                m.TargetTokenExpireIn = 3600;
                m.TargetTokenCreatedTime = DateTime.Now;
            });
            _app.SmtpSettings();
            // Set one second before the pass, so a Created_Time written within the same second
            // still counts as at or after start.
            var start = DateTime.Now.AddSeconds(-1);
            WebApp.SchedulerPass(id);

            var fay = WebApp.FindMailbox("fay@token.test");
            // Renewal stores the provider's 3600-second lifetime and a fresh Created_Time, and
            // fay's mail is then copied.
            Assert.Equal(new[] { 3600, 3 }, new[] { fay.expires_in, fay.StateId });
            Assert.True(fay.Created_Time >= start);
            Assert.Equal(new[] { "by token" }, WebApp.Subjects(_app.Imap("fay@token-target.test", "pw10"), "INBOX"));
            // The notice link is the site URL plus /Home/Login/ and the domain's GUID.
            var login = _app.Url + "/Home/Login/" + new DomainBusinessLayer().GetDomain(id).DomainGuid;
            // eve's source and target addresses both receive the notice.
            Assert.Contains(WebApp.NoticeText(true, "eve@token.test", login), _app.MailTo("eve@token.test"));
            Assert.Contains(WebApp.NoticeText(true, "eve@token-target.test", login), _app.MailTo("eve@token-target.test"));
            var eve = WebApp.FindMailbox("eve@token.test");
            // Both access tokens are emptied and StateId becomes 1.
            Assert.Equal(new[] { "", "", "1" }, new[] { eve.access_token, eve.TargetAccessToken, eve.StateId.ToString() });
        }

        [Fact]
        public void EachPassCopiesAtMost300MessagesAFolderAndRetriesTheFailedUids()
        {
            _app.Servers("adduser", "cap@caps.test", "pw5");
            _app.Servers("adduser", "cap@caps-target.test", "pw6");
            var source = _app.Imap("cap@caps.test", "pw5");
            // 301 INBOX messages, one more than a pass copies per folder.
            for (var i = 1; i <= 301; i++) WebApp.Put(source, "INBOX", "m" + i);
            WebApp.Put(source, "Work", "w1");
            WebApp.Put(source, "Work", "w2");
            var id = _app.PassDomain("caps.test", true);
            var mailboxId = _app.ImapMailbox(id, "cap@caps.test", "pw5", m => { m.Office365MailboxAddress = "cap@caps-target.test"; m.Office365MailboxPassword = "pw6"; });
            WebApp.SchedulerPass(id);
            var target = _app.Imap("cap@caps-target.test", "pw6");
            // First pass: 300 in INBOX, while Work still gets both messages, so the cap is per
            // folder.
            Assert.Equal(300, target.GetMailboxesCount("INBOX"));
            Assert.Equal(2, target.GetMailboxesCount("Work"));

            // Deletes and expunges UID 7 on the source, so retrying it cannot find the message.
            using (var gone = new MailKit.Net.Imap.ImapClient())
            {
                gone.Connect("127.0.0.1", _app.ImapPort, false);
                gone.Authenticate("cap@caps.test", "pw5");
                gone.Inbox.Open(FolderAccess.ReadWrite);
                gone.Inbox.AddFlags(new UniqueId(7), MessageFlags.Deleted, true);
                gone.Inbox.Expunge();
            }
            // Records UIDs 5 and 7 as failed for INBOX through the scheduler's business layer.
            new Sched.MailboxBusinessLayer().AddFailedUid(mailboxId, "INBOX", new List<string> { "5", "7" });
            WebApp.SchedulerPass(id);
            // Skip(300) passes over the first pass's messages; the second pass appends m301 and
            // then the retried m5.
            Assert.Equal(new[] { "m301", "m5" }, WebApp.Subjects(target, "INBOX").Skip(300));
            var inbox = new EmailRecordBusinessLayer().EmailsRecords_List(mailboxId).Single(r => r.FolderName == "INBOX");
            // LastEmailUID 301; TransferredEmails 302 = 300 + m301 + retried UID 5; TotalEmails
            // stays at 300.
            Assert.Equal(new[] { 301, 300, 302 }, new[] { inbox.LastEmailUID, inbox.TotalEmails, inbox.TransferredEmails });
            // UID 7 stays in the comma-ended failed list and is logged as a mailbox error.
            Assert.Equal("7,", inbox.FailedEmailUIDs);
            Assert.Contains("Mailbox Error: cap@caps.test", _app.ErrorsOf("caps.test"));
            // 304 = 302 from INBOX + 2 from Work.
            Assert.Equal(304, new DomainBusinessLayer().GetDomainStats(id, DateTime.Now).TransferredEmails);
        }

        [Fact]
        public void ClientsDroppedOnAFoldersLastMessageAreReopenedForTheNextFolder()
        {
            _app.Servers("adduser", "dan@drop.test", "pw11");
            _app.Servers("adduser", "dan@drop-target.test", "pw12");
            var source = _app.Imap("dan@drop.test", "pw11");
            foreach (var folder in new[] { "INBOX", "Work" })
            {
                // Each folder ends with a message titled "cut".
                WebApp.Put(source, folder, folder + " first");
                WebApp.Put(source, folder, "cut");
            }
            // Work is created on the target before the pass.
            _app.Imap("dan@drop-target.test", "pw12").CreateMailbox("Work");
            // The target port is the one DroppingImap returns for "cut", the last subject in each
            // folder.
            var port = _app.DroppingImap("cut");
            var id = _app.PassDomain("drop.test", true, d => d.TargetServerPort = port);
            _app.ImapMailbox(id, "dan@drop.test", "pw11", m => { m.Office365MailboxAddress = "dan@drop-target.test"; m.Office365MailboxPassword = "pw12"; });
            WebApp.SchedulerPass(id);

            var target = _app.Imap("dan@drop-target.test", "pw12");
            // Only the first messages are checked; Work's first arriving shows the pass went on
            // after INBOX's last message.
            Assert.Contains("INBOX first", WebApp.Subjects(target, "INBOX"));
            Assert.Contains("Work first", WebApp.Subjects(target, "Work"));
            Assert.Equal(3, WebApp.FindMailbox("dan@drop.test").StateId);
        }

        [Fact]
        public void ThePassStopsAtTheDomainsSizeTakingFoldersInTheirPriorityOrder()
        {
            _app.Servers("adduser", "big@size.test", "pw7");
            _app.Servers("adduser", "big@size-target.test", "pw8");
            var source = _app.Imap("big@size.test", "pw7");
            // Three 600000-byte messages in each of A and B.
            foreach (var folder in new[] { "A", "B" })
                for (var i = 1; i <= 3; i++) WebApp.Put(source, folder, folder + i, size: 600000);
            // ConcurrentMailboxSize is 1 for this domain.
            var id = _app.PassDomain("size.test", true, d => d.ConcurrentMailboxSize = 1);
            var mailboxId = _app.ImapMailbox(id, "big@size.test", "pw7", m => { m.Office365MailboxAddress = "big@size-target.test"; m.Office365MailboxPassword = "pw8"; });
            WebApp.SchedulerPass(id);
            var records = new EmailRecordBusinessLayer().EmailsRecords_List(mailboxId);
            // The first pass copies two messages of one folder (LastEmailUID 2) and none of the
            // other; which folder goes first is not fixed, so the test reads it back.
            var first = records.Single(r => r.LastEmailUID == 2).FolderName;
            var second = first == "A" ? "B" : "A";
            Assert.Equal(0, records.Single(r => r.FolderName == second).LastEmailUID);

            // Comma-separated record ids with the untouched folder first; SetEmailRecordPriority
            // stores that order.
            var order = string.Join(",", records.OrderBy(r => r.FolderName == second ? 0 : 1).Select(r => r.RecordId));
            Assert.Contains("true", WebApp.Post(_app.Admin(), "/Mailbox/SetEmailRecordPriority", "PriorityString", order));
            WebApp.SchedulerPass(id);
            var target = _app.Imap("big@size-target.test", "pw8");
            // After the second pass each folder holds exactly messages 1 and 2, so the raised
            // folder got two and the pass stopped again.
            Assert.Equal(new[] { first + "1", first + "2" }, WebApp.Subjects(target, first));
            Assert.Equal(new[] { second + "1", second + "2" }, WebApp.Subjects(target, second));
        }
    }
}
