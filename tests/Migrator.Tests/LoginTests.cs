/*
 * Follows one administrator through a whole session in a single browser. A wrong password keeps
 * the login page with its error, and the right one opens the Domains dashboard, whose JSON list
 * includes a domain seeded through the business layer. Logging out returns the login form, both
 * from the logout link and from the home page, and after that the same browser's cookies no longer
 * get the domain list.
 */
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Xunit;

namespace Migrator.Tests
{
    [Collection("web")]
    public class LoginTests
    {
        private readonly WebApp _app;

        public LoginTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void AdminLogsInSeesTheDashboardAndLogsOut()
        {
            new DomainBusinessLayer().AddUpdate(new Domain { DomainName = "dashboard.test", StateId = 5, DomainGuid = "g-dashboard" });
            var browser = _app.Browser();

            Assert.Contains("Invalid user name or password.", WebApp.Post(browser, "/Home/Login", "UserName", "admin", "UserPassword", "wrong"));

            var dashboard = WebApp.Post(browser, "/Home/Login", "UserName", "admin", "UserPassword", "Admin2026");
            Assert.Contains("<h2>Domains</h2>", dashboard);
            Assert.Contains("\"DomainName\":\"dashboard.test\"", WebApp.Get(browser, "/Home/LoadDomain?page=1&pageSize=1000"));

            Assert.Contains("<h2>Log in</h2>", WebApp.Get(browser, "/Home/LogOut"));
            Assert.Contains("<h2>Log in</h2>", WebApp.Get(browser, "/Home/Index"));
            Assert.DoesNotContain("dashboard.test", WebApp.Get(browser, "/Home/LoadDomain?page=1&pageSize=1000"));
        }
    }
}
