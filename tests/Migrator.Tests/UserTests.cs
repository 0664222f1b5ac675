/*
 * Covers user management through the web pages: adding, listing, editing and deleting users, and
 * what a role-2 user may reach. Tests seed data through the business layers and act as the admin
 * browser from the shared WebApp. They then check the stored rows, the returned page or JSON, and
 * the audit log served by /Logs/LoadLogs. Each test uses its own user and domain names, since they
 * all share one database. In these tests role 1 is logged as a super admin and role 2 as a domain
 * admin.
 */
using System;
using System.Net;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Xunit;

namespace Migrator.Tests
{
    [Collection("web")]
    public class UserTests
    {
        private readonly WebApp _app;

        public UserTests(WebApp app)
        {
            _app = app;
        }

        /// <summary>
        /// Adds a domain with StateId 5 and a guid built from its name, then looks the id up by
        /// name; for "useradd.test" the guid is "g-useradd.test".
        /// </summary>
        private static int NewDomain(string name)
        {
            var domains = new DomainBusinessLayer();
            domains.AddUpdate(new Domain { DomainName = name, StateId = 5, DomainGuid = "g-" + name });
            return domains.GetDomainIdByServerNames(name);
        }

        [Fact]
        public void SuperAdminAddsASuperAdminAndADomainAdminAndSeesTheRefusals()
        {
            var domainId = NewDomain("useradd.test");
            var browser = _app.Admin();
            // The new domain is offered as an option here; after a domain admin is assigned to it,
            // it is no longer offered, as checked further down.
            Assert.Contains("<option value=\"" + domainId + "\">useradd.test</option>", WebApp.Get(browser, "/User/AddUser"));

            Assert.Contains("The user has been added.", WebApp.Post(browser, "/User/AddUser", "UserName", "F1Super", "UserPassword", "pw1", "RoleId", "1"));
            // Names clash regardless of case: "f1SUPER" is refused because "F1Super" exists.
            Assert.Contains("A user with this name already exists.", WebApp.Post(browser, "/User/AddUser", "UserName", "f1SUPER", "UserPassword", "pw1", "RoleId", "1"));
            // A role-2 user is refused without a DomainId and added once one is given.
            Assert.Contains("Please choose a domain for the domain admin.", WebApp.Post(browser, "/User/AddUser", "UserName", "F1Domain", "UserPassword", "pw1", "RoleId", "2"));
            Assert.Contains("The user has been added.", WebApp.Post(browser, "/User/AddUser", "UserName", "F1Domain", "UserPassword", "pw1", "RoleId", "2", "DomainId", domainId.ToString()));

            var users = new UserBusinessLayer();
            Assert.Equal(1, users.CountSystemUsers("f1super", 1, 1, 999));
            var domainAdmin = users.GetUser(0, "f1domain");
            Assert.Equal(2, domainAdmin.RoleId);
            // Adding the domain admin both sets the domain's AdminId and grants that user
            // permission on the domain.
            Assert.Equal(domainAdmin.UserId, new DomainBusinessLayer().GetDomain(domainId).AdminId);
            Assert.True(new DomainPermissionBusinessLayer().CheckPermission(domainId, domainAdmin.UserId));
            Assert.DoesNotContain("useradd.test", WebApp.Get(browser, "/User/AddUser"));
            var log = WebApp.Get(browser, "/Logs/LoadLogs?page=1");
            // The log keeps the super admin's name as typed but the domain admin's in lower case,
            // so the two checks differ in case.
            Assert.Contains("\"Action\":\"Add Super Admin\",\"ActionType\":\"User\",\"ActionOn\":\"F1Super\"", log);
            Assert.Contains("\"Action\":\"Add Domain Admin\",\"ActionType\":\"User\",\"ActionOn\":\"f1domain\"", log);
        }

        [Fact]
        public void UsersAreListedBySearchOnTheNamesEndAndByRole()
        {
            var users = new UserBusinessLayer();
            users.AddUser("listone-f2", "pw", 1);
            users.AddUser("listtwo-f2", "pw", 2);
            users.AddAdminToDomain(NewDomain("userlist.test"), users.GetUser(0, "listtwo-f2").UserId);
            var browser = _app.Admin();

            // Search matches the end of the name: "-f2" finds both new users, while "listone"
            // below finds none even though "listone-f2" starts with it.
            Assert.Contains("2 users.", WebApp.Get(browser, "/User/ViewUser?search=-f2"));
            Assert.Contains("1 users.", WebApp.Get(browser, "/User/ViewUser?search=-f2&selectedRole=2"));
            var domainAdmins = WebApp.Get(browser, "/User/LoadUsers?search=-f2&roleId=2&page=1&pagesize=10");
            // The JSON leaves the password null and carries the admin's domain name.
            Assert.Contains("\"UserName\":\"listtwo-f2\",\"UserPassword\":null,\"DomainName\":\"userlist.test\"", domainAdmins);
            Assert.DoesNotContain("listone-f2", domainAdmins);
            Assert.Equal("[]", WebApp.Get(browser, "/User/LoadUsers?search=listone&roleId=0&page=1&pagesize=10"));
            // The admin account is left out even with an empty search and a page size of 100.
            Assert.DoesNotContain("\"UserName\":\"admin\"", WebApp.Get(browser, "/User/LoadUsers?search=&roleId=0&page=1&pagesize=100"));
        }

        [Fact]
        public void DeletingAUserEndsItsLoginAndFreesItsDomain()
        {
            var domainId = NewDomain("userdelete.test");
            var users = new UserBusinessLayer();
            users.AddUser("f3super", "pw3", 1);
            users.AddUser("f3domain", "pw3", 2);
            var domainAdminId = users.GetUser(0, "f3domain").UserId;
            users.AddAdminToDomain(domainId, domainAdminId);
            var domains = new DomainBusinessLayer();
            var domain = domains.GetDomain(domainId);
            // A password and prefix are set on the domain so that the deletion can be shown to
            // clear only its AdminId.
            domain.TargetExchangePassword = "Secret1";
            domain.TargetFolderPrefix = "kept";
            domains.AddUpdate(domain);
            var browser = _app.Admin();
            // One anti-forgery token from the users page serves all three delete posts.
            var token = WebApp.Token(browser, "/User/ViewUser");
            var superId = users.GetUser(0, "f3super").UserId.ToString();

            // A link (a GET) deletes nobody; the page's button posts with its token.
            Assert.Equal(HttpStatusCode.NotFound, browser.GetAsync("/User/DeleteUser?id=" + superId + "&sroleid=1").Result.StatusCode);
            Assert.NotNull(users.GetUser(0, "f3super"));
            Assert.Equal("True", WebApp.Post(browser, "/User/DeleteUser", "id", superId, "sroleid", "1", "__RequestVerificationToken", token));
            Assert.Equal("True", WebApp.Post(browser, "/User/DeleteUser", "id", domainAdminId.ToString(), "sroleid", "2", "__RequestVerificationToken", token));
            // Without a domain (and once deleted) a domain admin cannot be deleted again.
            Assert.Equal("False", WebApp.Post(browser, "/User/DeleteUser", "id", domainAdminId.ToString(), "sroleid", "2", "__RequestVerificationToken", token));

            Assert.Null(users.GetUser(0, "f3super"));
            domain = domains.GetDomain(domainId);
            // Joining the three fields gives one assertion: AdminId is 0, and the password and
            // prefix are unchanged.
            Assert.Equal("0|Secret1|kept", domain.AdminId + "|" + domain.TargetExchangePassword + "|" + domain.TargetFolderPrefix);
            // A fresh browser without a session tries the deleted domain admin's login.
            Assert.Contains("Invalid user name or password.", WebApp.Post(_app.Browser(), "/Home/Login", "UserName", "f3domain", "UserPassword", "pw3"));
            var log = WebApp.Get(browser, "/Logs/LoadLogs?page=1");
            Assert.Contains("\"Action\":\"Delete Super Admin\",\"ActionType\":\"User\",\"ActionOn\":\"f3super\"", log);
            Assert.Contains("\"Action\":\"Delete Domain Admin\",\"ActionType\":\"User\",\"ActionOn\":\"f3domain\"", log);
        }

        [Fact]
        public void AChangedPasswordIsTheOneThatLogsIn()
        {
            new UserBusinessLayer().AddUser("f4user", "old-pw", 1);
            var browser = _app.Admin();

            // EditUser1 finds "F4User" although the user was added as "f4user"; an unknown name
            // returns the Error JSON instead.
            Assert.Equal("{\"Success\":true}", WebApp.Post(browser, "/User/EditUser1", "UserName", "F4User", "UserPassword", "new-pw", "psize", "10", "pageposition", "1"));
            Assert.Equal("{\"Error\":true}", WebApp.Post(browser, "/User/EditUser1", "UserName", "nobody-f4", "UserPassword", "x"));

            Assert.Contains("Invalid user name or password.", WebApp.Post(_app.Browser(), "/Home/Login", "UserName", "f4user", "UserPassword", "old-pw"));
            // The new password logs in and lands on the domains page, while the old one is refused
            // above.
            Assert.Contains("<h2>Domains</h2>", WebApp.Post(_app.Browser(), "/Home/Login", "UserName", "f4user", "UserPassword", "new-pw"));
            Assert.Contains("\"Action\":\"Update Admin\",\"ActionType\":\"User\",\"ActionOn\":\"F4User\"", WebApp.Get(browser, "/Logs/LoadLogs?page=1"));
        }

        [Fact]
        public void ADomainAdminIsSentToTheLoginPageForWhatItsRoleLacksAndSeesOnlyItsOwnAuditLog()
        {
            new UserBusinessLayer().AddUser("roles-admin", "pw-roles", 2);
            var audit = new AuditLogsBusinessLayer();
            // The domain admin's row is written with ActionBy "Roles-Admin", which differs in case
            // from the login "roles-admin", yet it is the row shown below, while the admin's row
            // is hidden.
            audit.AddAuditLogs(new AuditLogs { ActionBy = "Roles-Admin", Action = "Update Domain", ActionType = "Domain", ActionOn = "roles.test", ActionDescription = "by the domain admin", ActionDateTime = DateTime.Now });
            audit.AddAuditLogs(new AuditLogs { ActionBy = "admin", Action = "Update Domain", ActionType = "Domain", ActionOn = "roles.test", ActionDescription = "by the super admin", ActionDateTime = DateTime.Now });
            var browser = _app.LoggedIn("roles-admin", "pw-roles");

            // Each of these pages redirects a role-2 user to the login page rather than serving
            // it.
            foreach (var path in new[] { "/User/ViewUser", "/User/AddUser", "/Logs/ViewErrorlogs", "/Logs/LoadExceptionLogs?page=1", "/License/Activation", "/Configuration/AddSMTPSettings?SectionId=1&SectionName=SMTP" })
            {
                Assert.Equal("/Home/Login", WebApp.RedirectOf(browser, path));
            }
            // The clear action is a POST, so the redirect is read from the raw response's Location
            // header, which is null unless the client returns the redirect instead of following
            // it.
            Assert.Equal("/Home/Login", browser.PostAsync("/Logs/ClearAuditLogs", null).Result.Headers.Location.OriginalString);
            // A wrong password leaves the browser without a session, so even the audit page
            // redirects.
            Assert.Equal("/Home/Login", WebApp.RedirectOf(_app.LoggedIn("roles-admin", "wrong"), "/Logs/ViewAuditlogs"));

            var page = WebApp.Get(browser, "/Logs/ViewAuditlogs");
            // The page served to the domain admin omits the clear button and the link to the user
            // list.
            Assert.DoesNotContain("onclick=\"clearLogs()\"", page);
            Assert.DoesNotContain("/User/ViewUser", page);
            var logs = WebApp.Get(browser, "/Logs/LoadLogs?page=1");
            Assert.Contains("by the domain admin", logs);
            Assert.DoesNotContain("by the super admin", logs);
        }
    }
}
