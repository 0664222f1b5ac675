/*
 * Checks the admin's audit, error and exception logs as the app records and returns them. Each
 * test seeds data in one of two ways: through admin form posts, which write audit entries, or
 * directly through the business-layer classes. It then reads the log pages and their JSON load
 * endpoints with the same admin browser. The audit list is expected newest-first, the error list
 * filtered by domain name unless "All Projects" is chosen, and both clear endpoints are expected
 * to empty their stores.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>
    /// The xUnit "web" collection shares one WebApp fixture with the other classes in it, and tests
    /// in the same collection do not run in parallel, so the shared logs are not changed by another
    /// test mid-run.
    /// </summary>
    [Collection("web")]
    public class LogTests
    {
        private readonly WebApp _app;

        public LogTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void TheAuditLogListsTheNewestActionFirst()
        {
            var browser = _app.Admin();
            // Two audited actions in a known order: the add first, then the edit, so the edit is
            // the newest entry.
            WebApp.Post(browser, "/User/AddUser", "UserName", "g1user", "UserPassword", "pw", "RoleId", "1");
            WebApp.Post(browser, "/User/EditUser1", "UserName", "g1user", "UserPassword", "pw2");

            var page = WebApp.Get(browser, "/Logs/ViewAuditlogs");
            Assert.Contains("entries.", page);
            Assert.Contains("Clear the audit log", page);
            // With pageSize=2, page 1 must start with the edit, which the app logs as "Update
            // Admin", proving the newest entry comes first.
            Assert.StartsWith("[{\"ActionBy\":\"admin\",\"Action\":\"Update Admin\",\"ActionType\":\"User\",\"ActionOn\":\"g1user\"", WebApp.Get(browser, "/Logs/LoadLogs?page=1&pageSize=2"));
            // With pageSize=1, page 2 holds the second-newest entry, the add made with RoleId 1,
            // which the app logs as "Add Super Admin".
            Assert.Contains("\"Action\":\"Add Super Admin\",\"ActionType\":\"User\",\"ActionOn\":\"g1user\"", WebApp.Get(browser, "/Logs/LoadLogs?page=2&pageSize=1"));
        }

        [Fact]
        public void TheErrorLogListsAllProjectsOrOneDomain()
        {
            // Only errors-a.test is registered as a domain; errors-b.test gets an error entry
            // without a domain row, so the filter below is tested against a name the drop-down
            // does not list.
            new DomainBusinessLayer().AddUpdate(new Domain { DomainName = "errors-a.test", StateId = 5, DomainGuid = "g-errors-a" });
            var errors = new ErrorLogsBusinessLayer();
            errors.AddErrorLog("Verification Error", "one@errors-a.test", "errors-a.test", "source login failed");
            errors.AddErrorLog("Target Error", "two@errors-b.test", "errors-b.test", "target login failed");
            var browser = _app.Admin();

            Assert.Contains("<option>errors-a.test</option>", WebApp.Get(browser, "/Logs/ViewErrorlogs"));
            var one = WebApp.Get(browser, "/Logs/LoadErrorLogs?page=1&pageSize=10&domainName=errors-a.test");
            Assert.Contains("\"ErrorName\":\"Verification Error\",\"MailboxAddress\":\"one@errors-a.test\",\"DomainName\":\"errors-a.test\",\"ErrorDescription\":\"source login failed\"", one);
            Assert.DoesNotContain("target login failed", one);
            // The space in "All Projects" is URL-encoded; this value lifts the domain filter, so
            // errors of both domains come back.
            var all = WebApp.Get(browser, "/Logs/LoadErrorLogs?page=1&pageSize=10&domainName=All%20Projects");
            Assert.Contains("source login failed", all);
            Assert.Contains("target login failed", all);
        }

        [Fact]
        public void AFailureOfTheAppShowsInTheExceptionLog()
        {
            var browser = _app.Admin();
            // A configuration link without a section: the page still shows, and the failed read is logged.
            Assert.Contains("<h2>No section</h2>", WebApp.Get(browser, "/Configuration/AddSMTPSettings?SectionId=0&SectionName=No%20section"));

            // The failed configuration read above is expected here, tagged with controller
            // Configuration, action GetConfigurations and "DataBase Error".
            Assert.Contains("<h2>Exception log</h2>", WebApp.Get(browser, "/Logs/ViewExceptionsLogs"));
            Assert.Contains("\"Controller\":\"Configuration\",\"ActionName\":\"GetConfigurations\",\"Attribute\":\"DataBase Error\"", WebApp.Get(browser, "/Logs/LoadExceptionLogs?page=1"));
        }

        [Fact]
        public void ClearingEmptiesTheErrorAndAuditLogs()
        {
            new ErrorLogsBusinessLayer().AddErrorLog("Verification Error", "one@clear.test", "clear.test", "to be cleared");
            var browser = _app.Admin();
            WebApp.Post(browser, "/User/AddUser", "UserName", "g4user", "UserPassword", "pw", "RoleId", "1");

            // Both clear endpoints answer with the literal text "true" rather than a JSON object.
            Assert.Equal("true", WebApp.Post(browser, "/Logs/ClearErrorLogs"));
            Assert.Equal("true", WebApp.Post(browser, "/Logs/ClearAuditLogs"));

            Assert.Equal("[]", WebApp.Get(browser, "/Logs/LoadErrorLogs?page=1"));
            Assert.Equal("[]", WebApp.Get(browser, "/Logs/LoadLogs?page=1"));
            // The count is read from the business layer directly, so the store is shown empty and
            // not just the first JSON page.
            Assert.Equal(0, new AuditLogsBusinessLayer().CountAuditLogs(null, 999, 1, null));
        }
    }
}
