/*
 * Exercises the admin's mailbox pages and the business-layer calls behind them, against mail
 * servers and an Exchange store run by the shared WebApp fixture. Fixture helpers create domains
 * and mailboxes and seed folder progress records as total, transferred and failed counts,
 * optionally with failed message ids. Results are read back from JSON endpoints, from files under
 * RunDir, from IMAP folders and from delivered mail. The web licence refuses new mailboxes and
 * imports, so tests named "Behind the licence" call MailboxBusinessLayer directly to reach the
 * verification and insert paths. Folder records feed the per-mailbox percentages, priority order,
 * ignore flag and failed-message retry.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Xunit;

namespace Migrator.Tests
{
    [Collection("web")]
    public class MailboxTests
    {
        /// <summary>
        /// The message the licence check shows; shared by the single-add and file-import tests.
        /// </summary>
        private const string Refused = "The licence does not allow more mailboxes.";
        private readonly WebApp _app;

        public MailboxTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void TheMailboxesPageShowsEachMailboxAndTheDomainsTransfers()
        {
            var domain = _app.ImapDomain("mb1.test");
            // Seeds an INBOX record with 4 emails, 2 transferred and 0 failed; 2 of 4 gives the 50
            // and 50 percentages asserted below.
            WebApp.Progress(_app.AddMailbox(domain, "ann@mb1.test", "pw"), "INBOX", 4, 2, 0);
            var browser = _app.Admin();

            var page = WebApp.Get(browser, "/Mailbox/ViewMailboxes/" + domain.DomainId);
            Assert.Contains("Mailboxes of mb1.test", page);
            Assert.Contains("Data transferred: 0.5 MB. E-mails transferred: 2.", page);
            Assert.Contains("\"MailboxAddress\":\"ann@mb1.test\",\"StateName\":\"New\",\"IsStop\":\"False\",\"TranferedEmails\":50,\"UnsentEmails\":50",
                WebApp.Get(browser, "/Mailbox/LoadMailbox/" + domain.DomainId + "?page=1&pageSize=10"));
            // A non-numeric id yields a not-found message naming the id rather than an error page.
            Assert.Contains("The domain abc was not found", WebApp.Get(browser, "/Mailbox/ViewMailboxes/abc"));
        }

        [Fact]
        public void AddingAMailboxIsRefusedByTheLicence()
        {
            var domain = _app.ImapDomain("mb2.test");
            var browser = _app.Admin();

            Assert.Contains(Refused, WebApp.Get(browser, "/Mailbox/AddMailbox/" + domain.DomainId));
            // A licence refusal on the POST as well as the GET; the next line checks nothing was
            // stored.
            Assert.Contains(Refused, WebApp.Post(browser, "/Mailbox/AddMailbox/" + domain.DomainId, "Mailbox.MailboxAddress", "bob@mb2.test", "Mailbox.MailboxPassword", "pw"));
            Assert.False(new MailboxBusinessLayer().CheckExistance("bob@mb2.test"));
            // An unknown numeric domain id reports the domain as not found.
            Assert.Contains("The domain 999999 was not found", WebApp.Post(browser, "/Mailbox/AddMailbox/999999", "Mailbox.MailboxAddress", "bob@mb2.test"));
        }

        [Fact]
        public void BehindTheLicenceAMailboxIsVerifiedAndAdded()
        {
            // Creates the account on the fixture's IMAP server so IMAP verification has something
            // to log in to.
            _app.Servers("adduser", "bob@mb2b.test", "pw");
            _app.ExchangeMailbox("src2.test", "eve@mb2b.test", "pw");
            var imap = _app.ImapDomain("mb2b.test");
            var ews = _app.EwsDomain("mb2e.test", "src2.test", "ex2.test");
            var mailboxes = new MailboxBusinessLayer();

            // The same address is checked over IMAP or EWS depending on the domain id passed.
            Assert.True(mailboxes.VerifyMailbox("bob@mb2b.test", "pw", imap.DomainId));
            Assert.False(mailboxes.VerifyMailbox("bob@mb2b.test", "wrong", imap.DomainId));
            Assert.True(mailboxes.VerifyMailbox("eve@mb2b.test", "pw", ews.DomainId));
            Assert.False(mailboxes.VerifyMailbox("eve@mb2b.test", "wrong", ews.DomainId));
            // With false as the fourth argument, the same credentials that passed over EWS give
            // false.
            Assert.False(mailboxes.VerifyMailbox("eve@mb2b.test", "pw", ews.DomainId, false));

            Assert.False(mailboxes.CheckExistance("bob@mb2b.test"));
            // The address is stored with a capital letter and then found with another casing, so
            // CheckExistance does not depend on case.
            Assert.True(mailboxes.AddMailbox(new Mailbox { DomainId = imap.DomainId, MailboxAddress = "Bob@mb2b.test", MailboxPassword = "pw", StateId = 1 }));
            Assert.True(mailboxes.CheckExistance("BOB@mb2b.test"));
            var mailbox = WebApp.FindMailbox("bob@mb2b.test");
            Assert.Equal(new object[] { imap.DomainId, 1, "pw" }, new object[] { mailbox.DomainId, mailbox.StateId, mailbox.MailboxPassword });

            // The e-mail's link comes from the current request: outside the app it is not sent (sent from the app: C5).
            Assert.False(mailboxes.SendEmailNotification("bob@mb2b.test", ""));
        }

        [Fact]
        public void CreatingTheTargetMailboxMakesItOnTheExchangeServer()
        {
            // Puts the admin account on the Exchange host that the domain's target settings point
            // to.
            _app.ExchangeMailbox("ex3.test", "admin@ex3.test", "secret");
            var domain = _app.MailboxDomain("mb3.test", d =>
            {
                _app.Imap(d);
                d.TargetServer = "ex3.test";
                d.TargetExchangeUserName = "admin@ex3.test";
                d.TargetExchangePassword = "secret";
            });
            _app.AddMailbox(domain, "carl@mb3.test", "pw");
            var browser = _app.Admin();
            string[] form = { "address", "carl@mb3.test", "FirstName", "Carl", "LastName", "Cole" };

            Assert.Contains("Create the target mailbox of carl@mb3.test", WebApp.Get(browser, "/Mailbox/ValidateExchangeMailbox?address=carl@mb3.test"));
            Assert.Contains("Mailboxes of mb3.test", WebApp.Post(browser, "/Mailbox/ValidateExchangeMailbox", form));
            // The target mailbox is created in the Exchange store under RunDir with the source
            // mailbox's password.
            Assert.Equal("pw", File.ReadAllText(Path.Combine(_app.RunDir, "exchange", "ex3.test", "carl@mb3.test", ".password")));
            var mailbox = WebApp.FindMailbox("carl@mb3.test");
            // After creation the mailbox row is marked as having a target and a sent notification,
            // and moves to state 2.
            Assert.Equal(new object[] { "True", "True", 2 }, new object[] { mailbox.TargetMailbox, mailbox.SendNotification, mailbox.StateId });

            // Posting the same form again fails because the target already exists, and the failure
            // is written to the error log as a "Target Error" naming the address.
            Assert.Contains("The target mailbox could not be created.", WebApp.Post(browser, "/Mailbox/ValidateExchangeMailbox", form));
            Assert.Contains(new ErrorLogsBusinessLayer().ListErrorLogs(null, 100, 1, null), e => e.ErrorName == "Target Error" && e.ErrorDescription.Contains("carl@mb3.test"));
        }

        [Fact]
        public void TheTargetMailboxIsSetByItsPassword()
        {
            _app.Servers("adduser", "dan@mb4.test", "pw");
            _app.Servers("adduser", "dan@o4.test", "tpw");
            // The true flag gives a domain whose targets are entered as an address and password
            // through ValidateOnlineMailbox.
            var domain = _app.ImapDomain("mb4.test", true);
            _app.AddMailbox(domain, "dan@mb4.test", null);
            var browser = _app.Admin();
            var page = "/Mailbox/ValidateOnlineMailbox?Address=dan@mb4.test&domainId=" + domain.DomainId;
            // The password value is left off so that each post below can append a different one.
            string[] form = { "MailboxAddress", "dan@mb4.test", "DomainId", domain.DomainId.ToString(), "Office365MailboxAddress", "dan@o4.test", "Office365MailboxPassword" };

            Assert.Contains("Target mailbox of dan@mb4.test", WebApp.Get(browser, page));
            Assert.Contains("Invalid mailbox address or password.", WebApp.Post(browser, page, form.Concat(new[] { "wrong" }).ToArray()));
            Assert.Contains("Mailboxes of mb4.test", WebApp.Post(browser, page, form.Concat(new[] { "tpw" }).ToArray()));
            var mailbox = WebApp.FindMailbox("dan@mb4.test");
            // The verified target address and password are stored, and the mailbox moves to state
            // 2.
            Assert.Equal(new object[] { "dan@o4.test", "tpw", 2 }, new object[] { mailbox.Office365MailboxAddress, mailbox.Office365MailboxPassword, mailbox.StateId });

            // The mailbox was added without a password; a successful source check stores the
            // verified one.
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/VerifySourceMailbox", "OnlineMailboxViewModel.vMailboxAddress", "dan@mb4.test", "OnlineMailboxViewModel.vMailboxPassword", "pw"));
            Assert.Equal("pw", WebApp.FindMailbox("dan@mb4.test").MailboxPassword);
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/VerifyTargetMailbox", "OnlineMailboxViewModel.vMailboxAddress", "dan@mb4.test",
                "OnlineMailboxViewModel.vTargetMailboxAddress", "dan@o4.test", "OnlineMailboxViewModel.vTargetMailboxPassword", "tpw"));
        }

        [Fact]
        public void TheNotificationEmailIsSentAndResent()
        {
            // Points the app's SMTP settings at the fixture's mail server, so sent notices can be
            // read back with MailTo.
            _app.SmtpSettings();
            var mailbox = _app.AddMailbox(_app.ImapDomain("mb5.test"), "eva@mb5.test", null);
            var browser = _app.Admin();

            Assert.Equal("true", WebApp.Get(browser, "/Mailbox/SendEmail/" + mailbox.MailboxId));
            // The notice text includes the app's base URL; sending also sets SendNotification, as
            // the next line checks.
            Assert.Contains(WebApp.NoticeText(false, "eva@mb5.test", _app.Url), _app.MailTo("eva@mb5.test"));
            Assert.Equal("True", WebApp.FindMailbox("eva@mb5.test").SendNotification);

            Assert.Equal("{\"status\":true}", WebApp.Get(browser, "/Mailbox/SendUnverifiedEmail?mailboxAddress=eva@mb5.test&guid=g5&IsAuth=True"));
            // The guid query value turns the link into the project's login address,
            // /Home/Login/g5.
            Assert.Contains(WebApp.NoticeText(false, "eva@mb5.test", _app.Url + "/Home/Login/g5"), _app.MailTo("eva@mb5.test"));

            // With SSL chosen and a server that offers none, nothing goes out in clear.
            var sent = _app.MailTo("eva@mb5.test");
            // Turns on SSL for SMTP; the send then answers "false", and the check after restoring
            // the settings shows no new mail arrived.
            _app.SmtpSettings("True");
            Assert.Equal("false", WebApp.Get(browser, "/Mailbox/SendEmail/" + mailbox.MailboxId));
            _app.SmtpSettings();
            Assert.Equal(sent, _app.MailTo("eva@mb5.test"));
        }

        [Fact]
        public void ImportingAFileIsRefusedByTheLicence()
        {
            var domain = _app.ImapDomain("mb6.test");
            var browser = _app.Admin();
            // Takes the antiforgery token from the add-mailbox form, because the upload is posted
            // by hand.
            var token = WebApp.Token(browser, "/Mailbox/AddMailbox/" + domain.DomainId);

            // A .csv, a .txt and an empty upload all hit the licence check; the empty case still
            // sends a file named empty.csv.
            foreach (var file in new[] { "c6.csv", "c6.txt", "" })
            {
                var upload = new MultipartFormDataContent
                {
                    { new StringContent(file == "" ? "" : "MailboxAddress,MailboxPassword\nfay@mb6.test,pw\n"), "FileUpload1", file == "" ? "empty.csv" : file },
                    { new StringContent(domain.DomainId.ToString()), "DomainId" },
                    { new StringContent("mb6.test"), "DomainName" },
                    { new StringContent(token), "__RequestVerificationToken" }
                };
                var response = browser.PostAsync("/Mailbox/ReadFile", upload).Result;
                // HttpClient followed the redirect, so the final request URI carries the
                // error=NoLicense query.
                Assert.Contains("error=NoLicense", response.RequestMessage.RequestUri.Query);
                Assert.Contains(Refused, response.Content.ReadAsStringAsync().Result);
            }
            // A refused upload leaves no file in the temporary import folder.
            Assert.False(File.Exists(Path.Combine(_app.RunDir, "install", "TempBulkFiles", "c6.csv")));
            // The error query parameter is echoed on the add-mailbox page.
            Assert.Contains("Please upload a .csv file.", WebApp.Get(browser, "/Mailbox/AddMailbox/" + domain.DomainId + "?error=Please upload a .csv file."));
        }

        [Fact]
        public void BehindTheLicenceAnImportStopsAtTheQuota()
        {
            var exchange = _app.ImapDomain("mb6b.test");
            var office = _app.ImapDomain("mb6o.test", true);
            var folder = Path.Combine(_app.RunDir, "install", "TempBulkFiles");
            // Files are written straight into the import folder, bypassing the refused upload; the
            // second row has an empty password.
            File.WriteAllText(Path.Combine(folder, "c6b.csv"), "MailboxAddress,MailboxPassword\nfay@mb6b.test,pw\ngus@mb6b.test,\n");
            File.WriteAllText(Path.Combine(folder, "c6o.csv"), "SourceAddress,SourcePassword,TargetAddress,TargetPassword\nhal@mb6o.test,pw,hal@o6.test,tpw\n");
            var browser = _app.Admin();
            var exchangeFile = "fileName=c6b.csv&domainId=" + exchange.DomainId;
            var officeFile = "fileName=c6o.csv&domainId=" + office.DomainId;

            Assert.Contains("Import mailboxes into mb6b.test from c6b.csv", WebApp.Get(browser, "/Mailbox/ExchangeMailboxFile?" + exchangeFile));
            Assert.Contains("Import mailboxes into mb6o.test from c6o.csv", WebApp.Get(browser, "/Mailbox/OfficeMailboxFile?" + officeFile));
            // Both file previews come back empty even though each file has rows.
            Assert.Equal("[]", WebApp.Get(browser, "/Mailbox/LoadExchangeFile?" + exchangeFile));
            Assert.Equal("[]", WebApp.Get(browser, "/Mailbox/LoadOfficeFile?" + officeFile));
            // Saving reports success while adding no mailbox, because the licence quota is already
            // reached.
            Assert.Equal("{\"status\":true}", WebApp.Get(browser, "/Mailbox/SaveExchangeFile?" + exchangeFile));
            Assert.Equal("{\"status\":true}", WebApp.Get(browser, "/Mailbox/SaveOfficeFile?" + officeFile));

            // Saving the Exchange-style file deletes it, while the Office file stays in place.
            Assert.False(File.Exists(Path.Combine(folder, "c6b.csv")));
            Assert.True(File.Exists(Path.Combine(folder, "c6o.csv")));
            Assert.Null(WebApp.FindMailbox("fay@mb6b.test"));
            Assert.Null(WebApp.FindMailbox("hal@mb6o.test"));
            // With the file gone, a second save of the same file reports false.
            Assert.Equal("{\"status\":false}", WebApp.Get(browser, "/Mailbox/SaveExchangeFile?" + exchangeFile));
        }

        [Fact]
        public void SyncingIsPausedAndResumed()
        {
            _app.SmtpSettings();
            var domain = _app.ImapDomain("mb7.test");
            var id = _app.AddMailbox(domain, "ida@mb7.test", null).MailboxId;
            var browser = _app.Admin();
            var list = "/Mailbox/LoadMailbox/" + domain.DomainId + "?page=1&pageSize=10";

            Assert.Equal("{\"data\":true}", WebApp.Get(browser, "/Mailbox/StopSyncing/" + id));
            // Sending the notice still works while syncing is paused.
            Assert.Equal("true", WebApp.Get(browser, "/Mailbox/SendEmail/" + id));
            // A paused mailbox lists as state Paused with IsStop True; resuming returns it to New
            // and False.
            Assert.Contains("\"StateName\":\"Paused\",\"IsStop\":\"True\"", WebApp.Get(browser, list));

            Assert.Equal("{\"data\":true}", WebApp.Get(browser, "/Mailbox/ResumeSyncing/" + id));
            Assert.Contains("\"StateName\":\"New\",\"IsStop\":\"False\"", WebApp.Get(browser, list));
        }

        [Fact]
        public void ResettingAMailboxDropsItsProgress()
        {
            var domain = _app.ImapDomain("mb8.test");
            var mailbox = _app.AddMailbox(domain, "jan@mb8.test", null);
            WebApp.Progress(mailbox, "INBOX", 3, 3, 0);
            var browser = _app.Admin();

            Assert.Equal("{\"data\":true}", WebApp.Get(browser, "/Mailbox/ResetMailbox/" + mailbox.MailboxId));
            // Resetting deletes the mailbox's folder records, so its progress goes back to 0
            // percent transferred and 100 percent unsent.
            Assert.Empty(new EmailRecordBusinessLayer().EmailsRecords_List(mailbox.MailboxId));
            Assert.Contains("\"TranferedEmails\":0,\"UnsentEmails\":100,\"TranferedSize\":0", WebApp.Get(browser, "/Mailbox/LoadMailbox/" + domain.DomainId + "?page=1&pageSize=10"));
        }

        [Fact]
        public void DeletingAMailboxRemovesItFromTheDomain()
        {
            var domain = _app.ImapDomain("mb9.test");
            var mailbox = _app.AddMailbox(domain, "kai@mb9.test", null);
            var browser = _app.Admin();

            Assert.Equal("true", WebApp.Get(browser, "/Mailbox/DeleteMailbox/" + mailbox.MailboxId));
            Assert.Null(WebApp.FindMailbox("kai@mb9.test"));
            Assert.Equal("[]", WebApp.Get(browser, "/Mailbox/LoadMailbox/" + domain.DomainId + "?page=1&pageSize=10"));
        }

        [Fact]
        public void FoldersAreListedOrderedAndSkipped()
        {
            var domain = _app.ImapDomain("mb10.test");
            var mailbox = _app.AddMailbox(domain, "lea@mb10.test", null);
            // Each Progress call returns the new record's id, used below for priority and ignore.
            var inbox = WebApp.Progress(mailbox, "INBOX", 4, 2, 0);
            var sent = WebApp.Progress(mailbox, "Sent", 6, 0, 0);
            var browser = _app.Admin();
            var list = "/Mailbox/LoadMailbox/" + domain.DomainId + "?page=1&pageSize=10";

            var folders = WebApp.Get(browser, "/Mailbox/GetEmailsStats?mailboxId=" + mailbox.MailboxId);
            // Folders appear in seeding order, each with its total and transferred counts.
            Assert.Matches("Folders of lea@mb10.test(.|\n)*<td>INBOX</td><td>4</td><td>2</td>(.|\n)*<td>Sent</td><td>6</td><td>0</td>", folders);
            // Across both folders 2 of 10 emails are transferred, which gives 20.
            Assert.Contains("\"TranferedEmails\":20,", WebApp.Get(browser, list));

            // PriorityString is a comma-separated list of record ids, highest priority first;
            // listing the Sent record first puts it ahead of INBOX.
            Assert.Contains("\"IsSuccess\":true", WebApp.Post(browser, "/Mailbox/SetEmailRecordPriority", "PriorityString", sent + "," + inbox));
            Assert.Equal(new[] { "Sent", "INBOX" }, new EmailRecordBusinessLayer().EmailsRecords_List(mailbox.MailboxId).Select(r => r.FolderName));

            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/SetIgnoreSync", "ignoreSync", "1", "recordId", sent.ToString()));
            // Index 0 is the Sent record, after the reordering above.
            Assert.True(new EmailRecordBusinessLayer().EmailsRecords_List(mailbox.MailboxId)[0].IgnoreSync);
            // The ignored Sent folder drops out of the total, leaving INBOX's 2 of 4, which gives
            // 50.
            Assert.Contains("\"TranferedEmails\":50,", WebApp.Get(browser, list));
        }

        [Fact]
        public void FailedImapEmailsAreListedRetriedAndIgnored()
        {
            _app.Servers("adduser", "max@mb11.test", "pw");
            _app.Servers("adduser", "max@o11.test", "tpw");
            // Source and target are accounts on the same IMAP server, and the trailing pair is the
            // stored target address and password.
            var mailbox = _app.AddMailbox(_app.ImapDomain("mb11.test", true), "max@mb11.test", "pw", "max@o11.test", "tpw");
            // Each stored message's id is used as a failed UID, so the failed list can show its
            // subject.
            var retry = _app.ImapMessage("max@mb11.test", "pw", "Retry me");
            var ignore = _app.ImapMessage("max@mb11.test", "pw", "Ignore me");
            // An INBOX record of 2 emails, none transferred and 2 failed, with those two UIDs.
            var record = WebApp.Progress(mailbox, "INBOX", 2, 0, 2, retry, ignore);
            var browser = _app.Admin();
            var failed = "/Mailbox/GetFailedEmailsStats?recordId=" + record + "&mailboxId=" + mailbox.MailboxId;

            Assert.Matches("Retry me(.|\n)*Ignore me", WebApp.Get(browser, failed));
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/MoveMailbox", "recordId", record.ToString(), "uid", retry, "domainMigrationType", "IMAP"));
            // The retried message now sits in the target account, and it is the only message
            // there.
            Assert.Equal("Retry me", _app.ImapSubjects("max@o11.test", "tpw").Single());
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/IgnoreMailbox", "recordId", record.ToString(), "uid", ignore, "domainMigrationType", "IMAP"));

            Assert.DoesNotContain("me</td>", WebApp.Get(browser, failed));
            var row = new EmailRecordBusinessLayer().GetEmailRecord(record);
            // Retry and ignore each clear their UID and count as transferred, moving the count
            // from 0 to 2.
            Assert.Equal(new object[] { "", 2 }, new object[] { row.FailedEmailUIDs, row.TransferredEmails });
        }

        [Fact]
        public void AFailedUidThatCannotBeReadIsListedAndKeptUntilIgnored()
        {
            // Port 1 makes the source server unreachable, so failed UIDs cannot be fetched.
            var mailbox = _app.AddMailbox(_app.MailboxDomain("mb11r.test", d => { _app.Imap(d); d.SourceServerPort = 1; }), "ned@mb11r.test", "pw");
            var record = WebApp.Progress(mailbox, "INBOX", 3, 1, 2, "7", "9");
            var browser = _app.Admin();

            var failed = WebApp.Get(browser, "/Mailbox/GetFailedEmailsStats?recordId=" + record + "&mailboxId=" + mailbox.MailboxId);
            // Messages that cannot be fetched are still listed by UID under a "could not be read"
            // note.
            Assert.Matches("could not be read(.|\n)*<td>7</td>(.|\n)*<td>9</td>", failed);
            Assert.Equal("{\"status\":false}", WebApp.Post(browser, "/Mailbox/MoveMailbox", "recordId", record.ToString(), "uid", "7", "domainMigrationType", "IMAP"));
            // A failed move keeps both UIDs; the list is stored comma-terminated.
            Assert.Equal("7,9,", new EmailRecordBusinessLayer().GetEmailRecord(record).FailedEmailUIDs);
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/IgnoreMailbox", "recordId", record.ToString(), "uid", "7", "domainMigrationType", "IMAP"));
            var row = new EmailRecordBusinessLayer().GetEmailRecord(record);
            // Ignoring UID 7 leaves "9," and raises TransferredEmails from 1 to 2.
            Assert.Equal(new object[] { "9,", 2 }, new object[] { row.FailedEmailUIDs, row.TransferredEmails });
        }

        [Fact]
        public void FailedEwsEmailsAreListedRetriedAndIgnored()
        {
            var source = _app.ExchangeMailbox("src11.test", "ola@mb11e.test", "pw");
            // The same mailbox exists on the source and target Exchange hosts.
            _app.ExchangeMailbox("ex11.test", "ola@mb11e.test", "pw");
            var domain = _app.EwsDomain("mb11e.test", "src11.test", "ex11.test");
            var mailbox = _app.AddMailbox(domain, "ola@mb11e.test", "pw");
            // The returned message id serves as the failed UID in the EWS calls below.
            var retry = WebApp.FailedExchangeMessage(source, "Retry me");
            var ignore = WebApp.FailedExchangeMessage(source, "Ignore me");
            var record = WebApp.Progress(mailbox, "Inbox", 2, 0, 2);
            var browser = _app.Admin();
            var failed = "/Mailbox/GetFailedEmailsStats?recordId=" + record + "&mailboxId=" + mailbox.MailboxId;

            // Over EWS the failed list shows subject, sender and a formatted date for each
            // message.
            Assert.Matches("Retry me</td><td>sender@example.test</td><td>02-March-2026(.|\n)*Ignore me", WebApp.Get(browser, failed));
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/MoveMailbox", "recordId", record.ToString(), "uid", retry, "domainMigrationType", "EWS"));
            // The retried message lands as one .eml file in the target's Inbox folder in the
            // store.
            Assert.Contains("Subject: Retry me", File.ReadAllText(Directory.GetFiles(Path.Combine(_app.RunDir, "exchange", "ex11.test", "ola@mb11e.test", "Inbox"), "*.eml").Single()));
            Assert.Equal("{\"status\":true}", WebApp.Post(browser, "/Mailbox/IgnoreMailbox", "recordId", record.ToString(), "uid", ignore, "domainMigrationType", "EWS"));

            Assert.DoesNotContain("me</td>", WebApp.Get(browser, failed));
            var row = new EmailRecordBusinessLayer().GetEmailRecord(record);
            // After the retry and the ignore, TotalFailedEmails goes from 2 to 0 and
            // TransferredEmails from 0 to 1.
            Assert.Equal(new object[] { 0, 1 }, new object[] { row.TotalFailedEmails, row.TransferredEmails });
        }
    }
}
