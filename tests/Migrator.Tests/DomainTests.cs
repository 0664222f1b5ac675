using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Newtonsoft.Json;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>
    /// Every class in the "web" collection shares one WebApp fixture, and with it one database and
    /// one tasks folder; xUnit runs the tests of a collection one at a time.
    /// </summary>
    [Collection("web")]
    public class DomainTests
    {
        /// <summary>
        /// Its host, ex1.test, is the same host that the EWS tests pass to _app.ExchangeMailbox
        /// before they verify.
        /// </summary>
        private const string Ews = "https://ex1.test/EWS/Exchange.asmx";
        private readonly WebApp _app;
        private readonly HttpClient _admin;
        /// <summary>
        /// The fixture's IMAP port is used wherever a server must verify; port "1" is used where it
        /// must not.
        /// </summary>
        private readonly string _port;

        public DomainTests(WebApp app)
        {
            _app = app;
            _admin = app.Admin();
            _port = app.ImapPort.ToString();
        }

        [Fact]
        public void DashboardSearchesFiltersAndPages()
        {
            // Three domains stay New and a fourth is completed, so that the search for "lst"
            // matches 4 domains and one of them is in state 9.
            foreach (var name in new[] { "lst1.test", "lst2.test", "lst3.test" }) Add(name);
            WebApp.Get(_admin, "/Domain/CompleteDomain/" + Add("lst4.test"));

            // With 4 matches and a page size of 3, the list needs 2 pages, so the dashboard links
            // to page=2.
            var index = WebApp.Get(_admin, "/Home/Index?search=lst&pageSize=3");
            Assert.Contains("4 domains.", index);
            Assert.Contains("page=2&amp;pageSize=3", index);
            // Page 2 holds only the fourth match (4 − 3 = 1), which is the completed lst4.test, so
            // lst1 must not appear there.
            var page2 = WebApp.Get(_admin, "/Home/LoadDomain?search=lst&page=2&pageSize=3");
            Assert.Contains("\"DomainName\":\"lst4.test\",\"DomainState\":\"Completed\"", page2);
            Assert.DoesNotContain("lst1", page2);
            // State 9 is Completed, so this filter keeps lst4 and drops the three New domains.
            var completed = WebApp.Get(_admin, "/Home/LoadDomain?search=lst&selectedState=9&page=1&pageSize=10");
            Assert.DoesNotContain("lst1", completed);
            Assert.Contains("lst4", completed);
            Assert.Contains("\"DomainName\":\"lst1.test\",\"DomainState\":\"New\"", WebApp.Get(_admin, "/Home/LoadDomain?search=lst1&page=1&pageSize=10"));
        }

        [Fact]
        public void AddDomainWithOrWithoutAdminRegistersItsTask()
        {
            // The name is posted in mixed case without an admin user; the page then shows it
            // lowercased as add1.test.
            var page = WebApp.Post(_admin, "/Domain/AddDomain", "DomainName", "Add1.Test", "Is365", "true");
            Assert.Contains("Configure add1.test", page);
            Assert.Contains("The domain was added.", page);
            var id = new DomainBusinessLayer().GetDomainIdByServerNames("add1.test");
            // The row reads StateId 5, Is365 true and AdminId 0, since no admin user was posted.
            Assert.Equal(new[] { "5|True|0" }, WebApp.Sql("select StateId, Is365, AdminId from tblDomains where DomainId = @0", id));
            // The task's single action runs the scheduler program under RunDir with the domain id
            // as its whole argument; the "\n" makes sure nothing follows the id on that line.
            Assert.Contains("action=" + _app.RunDir + "/install/Scheduler\\MailboxMigrationScheduler.exe|" + id + "\n", Task("add1.test"));

            // With a user name and password, the add also creates an admin user. The success
            // message is not shown in this case (668).
            page = WebApp.Post(_admin, "/Domain/AddDomain", "DomainName", "add2.test", "Username", "Boss1", "password", "pw1");
            Assert.Contains("Configure add2.test", page);
            Assert.DoesNotContain("The domain was added.", page);
            id = new DomainBusinessLayer().GetDomainIdByServerNames("add2.test");
            // The created user has RoleId 2 and a permission row for exactly this domain.
            Assert.Equal(new[] { "2|True" }, WebApp.Sql("select u.RoleId, p.Permission from tblDomains d join tblSystemUsers u on u.UserId = d.AdminId join tblDomainPermissions p on p.UserId = u.UserId and p.DomainId = d.DomainId where d.DomainId = @0 and u.UserName = @1", id, "boss1"));
            Assert.NotNull(Task("add2.test"));

            // Calling AddUpdate directly skips the form. MigrationType.EWS is stored as 1, the
            // same value that SetMailboxMigrationType writes in
            // ChoosingTheMigrationTypeClearsTheServers.
            new DomainBusinessLayer().AddUpdate(new Domain { DomainName = "add3.test", MigrationType = MigrationType.EWS, TargetFolderPrefix = "old", ConcurrentMailboxSize = 50 });
            Assert.Equal(new[] { "1|old|50" }, WebApp.Sql("select MigrationType, TargetFolderPrefix, ConcurrentMailboxSize from tblDomains where DomainName = @0", "add3.test"));
        }

        [Fact]
        public void AddDomainRefusesTakenNamesAndTheFilterTurnsAwayUsersWithoutTheRight()
        {
            var id = Add("taken.test", "Username", "taken", "password", "pw");
            var other = Add("notyours.test");
            // "Taken.test" collides with "taken.test", so the name check ignores letter case.
            Assert.Contains("A domain with this name already exists.", WebApp.Post(_admin, "/Domain/AddDomain", "DomainName", "Taken.test"));
            Assert.Contains("A user with this name already exists.", WebApp.Post(_admin, "/Domain/AddDomain", "DomainName", "free.test", "Username", "taken", "password", "x"));
            Assert.Contains("The password field is required.", WebApp.Post(_admin, "/Domain/AddDomain", "DomainName", "free.test", "Username", "newuser"));
            // Neither refused attempt for free.test created a domain.
            Assert.False(new DomainBusinessLayer().CheckExistance("free.test"));

            var domainAdmin = _app.LoggedIn("taken", "pw");
            // A domain admin who lacks the add right is sent to the login page.
            Assert.Equal("/Home/Login", WebApp.RedirectOf(domainAdmin, "/Domain/AddDomain"));
            // The domain admin may open its own domain's configuration but is redirected to "/"
            // for anyone else's.
            Assert.Equal(HttpStatusCode.OK, domainAdmin.GetAsync("/Domain/EditDomainConfig/" + id).Result.StatusCode);
            Assert.Equal("/", WebApp.RedirectOf(domainAdmin, "/Domain/EditDomainConfig/" + other));
            // nor may it change that domain's settings by posting them
            WebApp.PostConfiguration(domainAdmin, "/Domain/EditDomainConfig/" + other, id, "DomainId", other.ToString(), "SourceServer", "127.0.0.1", "SourceServerPort", _port,
                "TargetServer", "127.0.0.1", "TargetServerPort", _port, "Is360", "true", "TargetFolderPrefix", "mine");
            // The other domain's source server and prefix are still empty after that post.
            Assert.Equal(new[] { "notyours.test||" }, WebApp.Sql("select DomainName, SourceServer, TargetFolderPrefix from tblDomains where DomainId = @0", other));
            // Verifying a server for a domain the user does not hold answers "data": false.
            Assert.Contains("\"data\":false", WebApp.PostConfiguration(domainAdmin, "/Domain/VerifySourceServer", id, "DomainId", other.ToString(), "SourceServer", "127.0.0.1", "SourceServerPort", _port));
            // A client that has not signed in gets the login page instead of the configuration.
            Assert.Contains("<h2>Log in</h2>", WebApp.Get(_app.Browser(), "/Domain/EditDomainConfig/" + id));
        }

        [Fact]
        public void ConfigurationShowsTheStoredSettings()
        {
            var id = Add("open.test");
            var domains = new DomainBusinessLayer();
            var d = domains.GetDomain(id);
            d.SourceServer = "imap.open.test";
            d.SourceServerPort = 993;
            // The port type is stored as the text "True" and is rendered as the selected option of
            // the Yes/No list.
            d.SourceServerPortType = "True";
            d.TargetExchangePassword = "hidden-secret";
            domains.AddUpdate(d);

            var page = Page(id);
            Assert.Contains("name=\"SourceServer\" value=\"imap.open.test\"", page);
            Assert.Contains("name=\"SourceServerPort\" value=\"993\"", page);
            Assert.Contains("name=\"SourceServerPortType\"><option value=\"False\">No</option><option value=\"True\" selected>", page);
            // The stored Exchange password is never written into the page.
            Assert.DoesNotContain("hidden-secret", page);
            // adding a mailbox to a domain without its servers leads here with the message
            Assert.Contains("Please configure the source and target servers", WebApp.Get(_admin, "/Mailbox/AddMailbox/" + id));
        }

        [Fact]
        public void ChoosingTheMigrationTypeClearsTheServers()
        {
            var id = Add("type.test");
            // A source server is stored first, so the next step shows that it gets cleared.
            Send("/Domain/VerifySourceServer", id, "SourceServer", "127.0.0.1", "SourceServerPort", _port);
            Assert.Contains("\"data\":true", Send("/Domain/SetMailboxMigrationType", id, "MigrationType", "EWS"));
            // After switching to EWS, MigrationType is 1 and SourceServer is empty again.
            Assert.Equal(new[] { "1|" }, WebApp.Sql("select MigrationType, SourceServer from tblDomains where DomainId = @0", id));
            Assert.Contains("<option value=\"EWS\" selected>", Page(id));
        }

        [Fact]
        public void VerifyAndSaveTheSourceServer()
        {
            var id = Add("source.test");
            Assert.Contains("\"data\":true", Send("/Domain/VerifySourceServer", id, "SourceServer", "127.0.0.1", "SourceServerPort", _port));
            // SourceServerPortType reads False when the form did not post it.
            Assert.Equal(new[] { "127.0.0.1|" + _port + "|False" }, WebApp.Sql("select SourceServer, SourceServerPort, SourceServerPortType from tblDomains where DomainId = @0", id));

            Send("/Domain/SetMailboxMigrationType", id, "MigrationType", "EWS");
            _app.ExchangeMailbox("ex1.test", "src@source.test", "Pw1");
            // With the EWS type, the EWS URL and the admin address and password are verified
            // instead of a host and port.
            Assert.Contains("\"data\":true", Send("/Domain/VerifySourceServer", id, "SourceEWSurl", Ews, "EnableSourceGlobalAdmin", "true", "EWSSourceServerEmail", "src@source.test", "EWSSourceServerPassword", "Pw1"));
            // The EWS admin address is stored in SourceServerAdminUsername.
            Assert.Equal(new[] { Ews + "|src@source.test" }, WebApp.Sql("select SourceEWS, SourceServerAdminUsername from tblDomains where DomainId = @0", id));
        }

        [Fact]
        public void VerifyAndSaveTheTargetServerWithTheExchangeAdmin()
        {
            var id = Add("target.test");
            _app.ExchangeMailbox("127.0.0.1", "exadmin@target.test", "Secret1");
            Assert.Contains("\"data\":true", Send("/Domain/VerifyTargetServer", id, "TargetServer", "127.0.0.1", "TargetServerPort", _port, "TargetExchangeUserName", "exadmin@target.test", "TargetExchangePassword", "Secret1", "TargetExchangeOuPath", "OU=Moved", "TargetFolderPrefix", "old"));
            var d = new DomainBusinessLayer().GetDomain(id);
            // GetDomain gives back the target settings as posted, the password included.
            Assert.Equal("127.0.0.1|exadmin@target.test|Secret1|OU=Moved|old", string.Join("|", d.TargetServer, d.TargetExchangeUserName, d.TargetExchangePassword, d.TargetExchangeOuPath, d.TargetFolderPrefix));
        }

        [Fact]
        public void VerificationFailuresShowTheirMessagesAndSaveNothing()
        {
            var id = Add("fail.test");
            _app.ExchangeMailbox("127.0.0.1", "exadmin@fail.test", "Secret1");
            // Nothing answers IMAP on port 1, so this verification fails.
            Assert.Contains("The server 127.0.0.1 could not be verified.", Send("/Domain/VerifySourceServer", id, "SourceServer", "127.0.0.1", "SourceServerPort", "1"));
            // A name under .invalid never resolves.
            Assert.Contains("The server nohost.invalid could not be verified.", Send("/Domain/VerifyTargetServer", id, "TargetServer", "nohost.invalid", "TargetServerPort", _port));
            Assert.Contains("The Exchange admin user name or password is wrong.", Send("/Domain/VerifyTargetServer", id, "TargetServer", "127.0.0.1", "TargetServerPort", _port, "TargetExchangeUserName", "exadmin@fail.test", "TargetExchangePassword", "wrong"));
            // Saving the whole form checks the source server again and shows the same error inside
            // the page.
            var page = Send("/Domain/EditDomainConfig/" + id, id, "SourceServer", "127.0.0.1", "SourceServerPort", "1");
            Assert.Contains("<p class=\"error\">The server 127.0.0.1 could not be verified.</p>", page);

            Send("/Domain/SetMailboxMigrationType", id, "MigrationType", "EWS");
            _app.ExchangeMailbox("ex1.test", "src@fail.test", "Pw1");
            Assert.DoesNotContain("\"data\":true", Send("/Domain/VerifySourceServer", id, "SourceEWSurl", Ews, "EWSSourceServerEmail", "src@fail.test", "EWSSourceServerPassword", "wrong"));
            // None of the failed attempts stored a source server, target server, EWS URL or
            // Exchange user.
            Assert.Equal(new[] { "|||" }, WebApp.Sql("select SourceServer, TargetServer, SourceEWS, TargetExchangeUsername from tblDomains where DomainId = @0", id));
            // Five attempts failed above, and the assertion expects exactly four Verification
            // Error rows for fail.test.
            Assert.Equal(4, WebApp.Sql("select 1 from tblErrorLogs where DomainName = @0 and ErrorName = @1", "fail.test", "Verification Error").Count);
        }

        [Fact]
        public void SavingTheWholeFormKeepsWhatIsStored()
        {
            var id = Add("whole.test");
            _app.ExchangeMailbox("127.0.0.1", "exadmin@whole.test", "Secret1");
            // Sets OAuth sign-in for the source, so the stored OAuth settings have content for the
            // comparison below.
            Send("/Domain/VerifySourceServer", id, "SourceServer", "127.0.0.1", "SourceServerPort", _port, "SourceServerAuthType", "True", "SourceClientId", "cid", "SourceClientSecret", "cs", "SourceDiscoveryDocumentUrl", "https://id.test/d", "SourceAdditionalScope", "s1 s2");
            Send("/Domain/VerifyTargetServer", id, "TargetServer", "127.0.0.1", "TargetServerPort", _port, "TargetExchangeUserName", "exadmin@whole.test", "TargetExchangePassword", "Secret1", "TargetExchangeOuPath", "OU=Moved");
            Send("/Domain/SaveConcurrentmailboxes", id, "ConcurrentMailboxes", "4");
            const string stored = "select SourceServerOAuthSettings, IsSourceServerOAuth, TargetExchangeUsername, TargetExchangeOUPath, ConcurrentMailboxes, ConcurrentMailboxSize from tblDomains where DomainId = @0";
            var before = WebApp.Sql(stored, id);
            // The additional scope is kept inside the JSON in SourceServerOAuthSettings as
            // "Value":"s1 s2".
            Assert.Contains("\"Value\":\"s1 s2\"", before[0]);

            // Only the prefix and the password pair are posted. All other stored columns must come
            // through the save unchanged (784).
            Assert.Contains("Saved.", Send("/Domain/EditDomainConfig/" + id, id, "TargetFolderPrefix", "new", "TargetExchangePassword", "Secret1", "Confirmpassword", "Secret1"));
            Assert.Equal(before, WebApp.Sql(stored, id));
            var d = new DomainBusinessLayer().GetDomain(id);
            Assert.Equal("new|Secret1", d.TargetFolderPrefix + "|" + d.TargetExchangePassword);
            // Exactly one Update Domain audit entry exists for whole.test at this point.
            Assert.Single(WebApp.Sql("select 1 from tblAuditLogs where ActionName = @0 and ActionOn = @1", "Update Domain", "whole.test"));

            // Saving a new password verifies it against Exchange first. A wrong one is refused and
            // the stored password stays Secret1 (790).
            Assert.Contains("The Exchange admin user name or password is wrong.", Send("/Domain/EditDomainConfig/" + id, id, "TargetExchangePassword", "Wrong1", "Confirmpassword", "Wrong1"));
            Assert.Equal("Secret1", new DomainBusinessLayer().GetDomain(id).TargetExchangePassword);
        }

        [Fact]
        public void SavingConcurrencyAndScheduleChangesTheTask()
        {
            var id = Add("plan.test");
            Assert.Contains("\"data\":true", Send("/Domain/SaveConcurrentmailboxes", id, "ConcurrentMailboxes", "3", "ConcurrentMailboxSize", "50", "SchedulerTriggerDate", "2027-01-02", "SchedulerTriggerTime", "06:15", "SchedulerInterval", "2"));
            Assert.Contains("\ntrigger=2027-01-02T06:15:00.0000000|02:00:00\n", Task("plan.test"));
            Assert.Equal(new[] { "3|50" }, WebApp.Sql("select ConcurrentMailboxes, ConcurrentMailboxSize from tblDomains where DomainId = @0", id));
            var page = Page(id);
            Assert.Contains("name=\"SchedulerTriggerDate\" value=\"2027-01-02\"", page);
            Assert.Contains("name=\"SchedulerTriggerTime\" value=\"06:15\"", page);
            Assert.Contains("<option value=\"2\" selected>", page);

            // Interval "15" becomes 00:15:00, so here 15 means minutes where 2 meant hours.
            Send("/Domain/SaveConcurrentmailboxes", id, "SchedulerInterval", "15");
            Assert.Contains("|00:15:00\n", Task("plan.test"));
        }

        [Fact]
        public void CompletingADomainRemovesItsTaskAndFreezesItsMailboxes()
        {
            var id = Add("done.test");
            // The domain's task was already registered by Add, and the mailbox gives the
            // completion something to freeze.
            new MailboxBusinessLayer().AddMailbox(new Mailbox { DomainId = id, MailboxAddress = "a@done.test", MailboxPassword = "pw" });
            Assert.NotNull(Task("done.test"));

            // Completing is a GET that answers "true" and removes the task file.
            Assert.Equal("true", WebApp.Get(_admin, "/Domain/CompleteDomain/" + id));
            Assert.Null(Task("done.test"));
            // The domain moves to state 9 and its mailbox to state 4.
            Assert.Equal(new[] { "9|4" }, WebApp.Sql("select d.StateId, m.StateId from tblDomains d join tblMailboxes m on m.DomainId = d.DomainId where d.DomainId = @0", id));
            // without its task, Run now fails and the audit log tells why
            Assert.Equal("false", WebApp.Get(_admin, "/Domain/TriggerDomain/" + id));
            Assert.Contains(WebApp.Sql("select ActionDescription from tblAuditLogs where ActionName = @0 and ActionOn = @1", "Trigger Domain", "done.test"), r => r.Contains("cannot be Triggered"));
        }

        [Fact]
        public void DeletingADomainDeletesItsMailboxesAdminAndPermission()
        {
            var id = Add("gone.test", "Username", "goneadmin", "password", "pw");
            new MailboxBusinessLayer().AddMailbox(new Mailbox { DomainId = id, MailboxAddress = "a@gone.test", MailboxPassword = "pw" });

            // a link (a GET) deletes nothing; the dashboard's button posts with its token
            Assert.Equal(HttpStatusCode.NotFound, _admin.GetAsync("/Domain/DeleteDomain/" + id).Result.StatusCode);
            Assert.Equal(new[] { "False" }, WebApp.Sql("select IsDeleted from tblDomains where DomainId = @0", id));
            // The POST carries the antiforgery token taken from the dashboard page.
            Assert.Equal("true", WebApp.Post(_admin, "/Domain/DeleteDomain/" + id, "__RequestVerificationToken", WebApp.Token(_admin, "/Home/Index")));
            // Deleting only sets IsDeleted on the domain, its mailbox, its admin user and its
            // permission; the rows stay, which is why this join still finds them.
            Assert.Equal(new[] { "True|True|True|True" }, WebApp.Sql("select d.IsDeleted, m.IsDeleted, u.IsDeleted, p.IsDeleted from tblDomains d join tblMailboxes m on m.DomainId = d.DomainId join tblSystemUsers u on u.UserId = d.AdminId join tblDomainPermissions p on p.DomainId = d.DomainId where d.DomainId = @0", id));
            Assert.Single(WebApp.Sql("select 1 from tblAuditLogs where ActionName = @0 and ActionOn = @1", "Delete Domain", "gone.test"));
            // A deleted domain no longer appears on the dashboard, even though its row is still
            // there.
            Assert.Equal("[]", WebApp.Get(_admin, "/Home/LoadDomain?search=gone&page=1&pageSize=10"));
        }

        [Fact]
        public void AddMailboxMenuListsTheDomainsNotCompleted()
        {
            var open = Add("menu1.test");
            WebApp.Get(_admin, "/Domain/CompleteDomain/" + Add("menu2.test"));
            var domains = new DomainBusinessLayer();
            // A name holding markup is added directly, to show that the menu HTML-encodes it.
            domains.AddUpdate(new Domain { DomainName = "<i>menu3</i>.test" });
            // ListDomains answers a JSON array with one <li> link string per domain.
            var menu = JsonConvert.DeserializeObject<string[]>(WebApp.Get(_admin, "/Domain/ListDomains"));
            Assert.Contains("<li><a href=\"/Mailbox/AddMailbox/" + open + "\">menu1.test</a></li>", menu);
            Assert.Contains("<li><a href=\"/Mailbox/AddMailbox/" + domains.GetDomainIdByServerNames("<i>menu3</i>.test") + "\">&lt;i&gt;menu3&lt;/i&gt;.test</a></li>", menu);
            Assert.DoesNotContain(menu, m => m.Contains("menu2.test"));
        }

        /// <summary>Adds a domain through the form; returns its id.</summary>
        private int Add(string name, params string[] more)
        {
            // The response is ignored; the id is then looked up by the name exactly as it was
            // posted.
            WebApp.Post(_admin, "/Domain/AddDomain", new[] { "DomainName", name }.Concat(more).ToArray());
            return new DomainBusinessLayer().GetDomainIdByServerNames(name);
        }

        private string Page(int id)
        {
            return WebApp.Get(_admin, "/Domain/EditDomainConfig/" + id);
        }

        private string Send(string path, int id, params string[] changes)
        {
            // Posts the changes to the path through WebApp.PostConfiguration for domain id, and
            // returns the response text.
            return WebApp.PostConfiguration(_admin, path, id, changes);
        }

        /// <summary>The task stand-in's file of the domain's task, or null.</summary>
        private string Task(string domain)
        {
            // A task is found by its path= line, MailboxMigration\<domain>Scheduler, because the
            // file name is encoded from that path.
            return Directory.GetFiles(Path.Combine(_app.RunDir, "tasks")).Select(File.ReadAllText)
                .FirstOrDefault(t => t.Contains("path=MailboxMigration\\" + domain + "Scheduler\n"));
        }
    }
}
