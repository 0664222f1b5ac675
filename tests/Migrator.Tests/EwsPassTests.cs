/*
 * Integration tests that run scheduler passes over Exchange Web Services sources and check what
 * lands in the target. They check the .eml files written under the run directory's
 * exchange/dst.test tree, the mailbox and email-record rows, the admin site's domain list, and the
 * items in a target mailbox. Each test seeds a source through the WebApp fixture, calls
 * WebApp.SchedulerPass one or more times, and then asserts on the results. A second pass is how
 * the tests check that only new or still-waiting items move. The extern alias reaches the
 * scheduler assembly's calendar helper used in the last test.
 */
extern alias scheduler;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Migrator3.BusinessLayer;
using Xunit;

namespace Migrator.Tests
{
    [Collection("web")]
    public class EwsPassTests
    {
        /// <summary>
        /// xUnit supplies this fixture through the constructor, and tests in the "web" collection
        /// run one after another with it; each test works under its own domain name, so their rows
        /// and folders do not collide.
        /// </summary>
        private readonly WebApp _app;

        public EwsPassTests(WebApp app)
        {
            _app = app;
        }

        /// <summary>
        /// Lists the .eml files of one mailbox folder, where the folder may be a nested path such
        /// as "Projects/2024"; Directory.GetFiles throws when the directory is missing, so an empty
        /// result means the folder exists but holds no mail.
        /// </summary>
        private string[] TargetMail(string mailbox, string folder)
        {
            return Directory.GetFiles(Path.Combine(_app.RunDir, "exchange", "dst.test", mailbox, folder), "*.eml");
        }

        [Fact]
        public void AnEwsPassCopiesTheFoldersMailAndTheNextPassOnlyWhatIsNew()
        {
            // The second argument is 30 here and 1 in the size-limit test; id is the new domain's
            // id, which each scheduler pass takes.
            var source = _app.EwsDomain("ews-mail.test", 30, out var id);
            WebApp.Mail(source, WellKnownFolderName.Inbox, "one", 1);
            // Creates Projects under the message root and 2024 inside it, so the pass must rebuild
            // the nested path as Projects/2024.
            WebApp.Mail(source, WebApp.Folder(source, "2024", WebApp.Folder(source, "Projects", WellKnownFolderName.MsgFolderRoot).Id).Id, "two", 2);

            WebApp.SchedulerPass(id);

            Assert.Single(TargetMail("ann@ews-mail.test", "Inbox"));
            Assert.Single(TargetMail("ann@ews-mail.test", "Projects/2024"));
            var mailbox = new MailboxBusinessLayer().GetMailBox(0, "ann@ews-mail.test");
            Assert.Equal(3, mailbox.StateId);
            var record = new EmailRecordBusinessLayer().GetRecordByMailboxFolder(mailbox.MailboxId, "Projects/2024");
            // One message in Projects/2024 gives a record with TotalEmails 1 and TransferredEmails
            // 1.
            Assert.Equal(new[] { 1, 1 }, new[] { record.TotalEmails, record.TransferredEmails });
            // The admin domain list answers in JSON and must report one migrated mailbox after the
            // pass.
            Assert.Contains("\"MigratedMailbox\":1", WebApp.Get(_app.Admin(), "/Home/LoadDomain?search=ews-mail&page=1&pageSize=10"));

            // Only "three" is new: Inbox going from 1 file to 2 rather than 3 shows "one" is not
            // copied again, and Projects/2024 stays at one file.
            WebApp.Mail(source, WellKnownFolderName.Inbox, "three", 3);
            WebApp.SchedulerPass(id);

            Assert.Equal(2, TargetMail("ann@ews-mail.test", "Inbox").Length);
            Assert.Single(TargetMail("ann@ews-mail.test", "Projects/2024"));
        }

        [Fact]
        public void AnExchangeTargetIsVerifiedAndStoredAndThePassCreatesItsMailboxAndCopiesTheMail()
        {
            // Called with a fourth argument false; the target server and its admin credentials are
            // then posted to VerifyTargetServer, whose JSON reply must contain data true.
            var source = _app.EwsDomain("ews-exchange.test", 30, out var id, false);
            // Creates the Exchange admin account whose address and password match the credentials
            // posted next.
            _app.ExchangeMailbox("dst.test", "admin@ews-exchange.test", "admin-pw");
            Assert.Contains("\"data\":true", WebApp.PostConfiguration(_app.Admin(), "/Domain/VerifyTargetServer", id, "TargetServer", "dst.test",
                "EWSTargetServerEmail", "admin@ews-exchange.test", "EWSTargetServerPassword", "admin-pw", "TargetExchangeUserName", "admin@ews-exchange.test", "TargetExchangePassword", "admin-pw"));
            WebApp.Mail(source, WellKnownFolderName.Inbox, "one", 1);

            WebApp.SchedulerPass(id);

            // The pass creates the target mailbox, whose .password file must hold "src-pw", and
            // copies the Inbox message into it.
            Assert.Equal("src-pw", File.ReadAllText(Path.Combine(_app.RunDir, "exchange", "dst.test", "ann@ews-exchange.test", ".password")));
            Assert.Single(TargetMail("ann@ews-exchange.test", "Inbox"));
        }

        [Fact]
        public void ThePassBuildsEachTargetPathAndStopsAtTheSizeLimitOnceItIsReached()
        {
            // With 1 instead of 30 as the second argument, the first pass copies Archive/2023 and
            // one Inbox message, then stops before Zeta.
            var source = _app.EwsDomain("ews-rules.test", 1, out var id);
            WebApp.Mail(source, WebApp.Folder(source, "2023", WebApp.Folder(source, "Archive", WellKnownFolderName.MsgFolderRoot).Id).Id, "old", 1);
            // The last argument gives "big" a size of 1500000; "small" lands in the same Inbox
            // after it.
            WebApp.Mail(source, WellKnownFolderName.Inbox, "big", 2, 1500000);
            WebApp.Mail(source, WellKnownFolderName.Inbox, "small", 3);
            WebApp.Mail(source, WebApp.Folder(source, "Zeta", WellKnownFolderName.MsgFolderRoot).Id, "last", 4);

            WebApp.SchedulerPass(id);

            Assert.Single(TargetMail("ann@ews-rules.test", "Archive/2023"));
            Assert.Single(TargetMail("ann@ews-rules.test", "Inbox"));
            Assert.Empty(TargetMail("ann@ews-rules.test", "Zeta"));
            // Zeta's directory exists after the first pass but holds neither mail nor subfolders,
            // so its path is built while its message waits for the next pass.
            Assert.Empty(Directory.GetDirectories(Path.Combine(_app.RunDir, "exchange", "dst.test", "ann@ews-rules.test", "Zeta")));

            // The next pass resumes: the remaining Inbox message and Zeta's message arrive.
            WebApp.SchedulerPass(id);

            Assert.Equal(2, TargetMail("ann@ews-rules.test", "Inbox").Length);
            Assert.Single(TargetMail("ann@ews-rules.test", "Zeta"));
        }

        [Fact]
        public void ExchangeCalendarTasksAndContactsAreCopiedOnce()
        {
            var source = _app.EwsDomain("ews-atc.test", 30, out var id);
            var target = _app.ExchangeMailbox("dst.test", "ann@ews-atc.test", "dst-pw");
            new Appointment(source) { Subject = "Review", Location = "Room 1", Start = new System.DateTime(2030, 1, 2, 9, 0, 0), End = new System.DateTime(2030, 1, 2, 10, 0, 0) }.Save(WellKnownFolderName.Calendar);
            new Task(source) { Subject = "Report", DueDate = new System.DateTime(2030, 1, 3) }.Save(WellKnownFolderName.Tasks);
            var contact = new Contact(source) { GivenName = "Carol", CompanyName = "Acme" };
            contact.PhoneNumbers[PhoneNumberKey.MobilePhone] = "555 0100";
            contact.PhysicalAddresses[PhysicalAddressKey.Home] = new PhysicalAddressEntry { Street = "1 Elm Road" };
            contact.ImAddresses[ImAddressKey.ImAddress1] = "carol@im.test";
            contact.Save(WellKnownFolderName.Contacts);

            // Two passes in a row; each Single below then proves the appointment, task and contact
            // were copied once, not once per pass.
            WebApp.SchedulerPass(id);
            WebApp.SchedulerPass(id);

            var appointment = (Appointment)target.FindItems(WellKnownFolderName.Calendar, new ItemView(10)).Single();
            // Start is turned to local time before it is compared with the local 09:00 value it
            // was saved with.
            Assert.Equal(new object[] { "Review", "Room 1", new System.DateTime(2030, 1, 2, 9, 0, 0) }, new object[] { appointment.Subject, appointment.Location, appointment.Start.ToLocalTime() });
            Assert.Equal(new System.DateTime(2030, 1, 3), ((Task)target.FindItems(WellKnownFolderName.Tasks, new ItemView(10)).Single()).DueDate);
            var copy = (Contact)target.FindItems(WellKnownFolderName.Contacts, new ItemView(10)).Single();
            // Mobile phone, home street and IM address must survive the copy along with given name
            // and company.
            Assert.Equal(new[] { "Carol", "Acme", "555 0100", "1 Elm Road", "carol@im.test" }, new[] { copy.GivenName, copy.CompanyName, copy.PhoneNumbers[PhoneNumberKey.MobilePhone],
                copy.PhysicalAddresses[PhysicalAddressKey.Home].Street, copy.ImAddresses[ImAddressKey.ImAddress1] });
            // The mailbox row's IsATCMigrated flag must be set after the passes.
            Assert.True(new MailboxBusinessLayer().GetMailBox(0, "ann@ews-atc.test").IsATCMigrated);
        }

        [Fact]
        public void GoogleCalendarEventsAndTasksOfTheTokensAccountGoToTheTargetMailbox()
        {
            var target = _app.ExchangeMailbox("dst.test", "gail@google.test", "dst-pw");
            // The helper gets only the target and a token name; the account's events, task lists
            // and tasks are JSON files in a directory named after that token.
            var account = Directory.CreateDirectory(Path.Combine(_app.RunDir, "google", "gail-token")).FullName;
            // Ten past events, each led by a comma so they follow the first item; d = 1 gives
            // 2020-01-11 to 2020-01-12, and d = 10 gives 2020-01-20 to 2020-01-21.
            var past = string.Concat(Enumerable.Range(1, 10).Select(d => ",{\"summary\":\"Old\",\"start\":{\"date\":\"2020-01-" + (10 + d) + "\"},\"end\":{\"date\":\"2020-01-" + (11 + d) + "\"}}"));
            File.WriteAllText(Path.Combine(account, "events.json"), "{\"items\":[{\"summary\":\"Launch\",\"location\":\"Hall\",\"start\":{\"date\":\"2031-05-01\"},\"end\":{\"date\":\"2031-05-02\"},\"reminders\":{\"overrides\":[{\"minutes\":30}]}}" + past + "]}");
            File.WriteAllText(Path.Combine(account, "tasklists.json"), "{\"items\":[{\"id\":\"L1\",\"title\":\"My tasks\"}]}");
            // Tasks of list L1 sit in a file named after the list id given in tasklists.json.
            File.WriteAllText(Path.Combine(account, "tasks-L1.json"), "{\"items\":[{\"title\":\"Pack\",\"notes\":\"boxes\",\"due\":\"2031-04-30\"}]}");
            var google = new scheduler::Migrattion_Scheduler.Helper.GoogleCalendarTask();

            Assert.True(google.MigrateCalendar(target, "gail-token"));
            Assert.True(google.MigrateTasks(target, "gail-token"));
            // A token with no directory of its own makes MigrateCalendar return false.
            Assert.False(google.MigrateCalendar(target, "revoked-token"));

            var appointments = target.FindItems(WellKnownFolderName.Calendar, new ItemView(100)).ToList();
            // 11 appointments means Launch plus all ten past events, so past dates are copied too.
            Assert.Equal(11, appointments.Count);
            var appointment = (Appointment)appointments.Single(a => a.Subject == "Launch");
            // The reminder comes from the single 30-minute override, and the all-day date
            // 2031-05-01 becomes Start.
            Assert.Equal(new object[] { "Launch", "Hall", 30, new System.DateTime(2031, 5, 1) }, new object[] { appointment.Subject, appointment.Location, appointment.ReminderMinutesBeforeStart, appointment.Start });
            var task = (Task)target.FindItems(WellKnownFolderName.Tasks, new ItemView(10)).Single();
            // Notes become the task body and due becomes DueDate.
            Assert.Equal(new object[] { "Pack", "boxes", new System.DateTime(2031, 4, 30) }, new object[] { task.Subject, task.Body.Text, task.DueDate });
        }
    }
}
