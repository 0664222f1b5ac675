/*
 * Tests what mailbox owners do for themselves: log in with source credentials, have a target
 * mailbox created or updated on Exchange, give an Office 365 target over EWS, or sign in through
 * an OAuth provider run by the fixture. Domains are built by NewDomain, which saves, reloads by
 * GUID and saves again; the Target and OAuth helpers adjust them before that second save. The
 * Exchange store is a folder of password files under RunDir, read and written by the Exchange
 * helper. SignIn drives the three-request provider round trip, and Field pulls hidden form values
 * out of each page. Each LogIn uses a fresh browser, so no session carries over between cases.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Xunit;

namespace Migrator.Tests
{
    /// <summary>Mailbox owners: log in with the mailbox, create or give the target mailbox, sign in through a provider.</summary>
    [Collection("web")]
    public class OwnerTests
    {
        private readonly WebApp _app;

        public OwnerTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void OwnerLogsInFromTheProjectLinkAndCreatesTheTargetMailbox()
        {
            // The mailbox starts without a password; the owner's login below supplies it from the
            // source server.
            var domain = NewDomain("create.owners.test", d => Target(d, "exch-create.owners.test"));
            NewMailbox(domain, "sam@create.owners.test", null);
            _app.Servers("adduser", "sam@create.owners.test", "Source1");
            var browser = _app.Browser();

            Assert.Contains("<h2>Log in</h2>", WebApp.Get(browser, "/Home/Login/" + domain.DomainGuid));
            var page = WebApp.Post(browser, "/Home/Login/" + domain.DomainGuid, "UserName", "sam@create.owners.test", "UserPassword", "Source1");
            Assert.Contains("Source mailbox: sam@create.owners.test", page);
            // Posting a first and last name from the owner's page asks the app to create the
            // Exchange target.
            page = WebApp.Post(browser, "/Home/MailboxIndex", "FirstName", "Sam", "LastName", "Owner");

            Assert.Contains("Your target mailbox has been created.", page);
            // The target is created with the source password, which is also stored on the mailbox
            // row.
            Assert.Equal("Source1", Exchange("exch-create.owners.test", "sam@create.owners.test"));
            var sam = Stored("sam@create.owners.test");
            Assert.Equal(new[] { "True", "Source1" }, new[] { sam.TargetMailbox, sam.MailboxPassword });
        }

        [Fact]
        public void EachLoginCaseLeadsWhereItsCodeSendsIt()
        {
            // A plain domain without a target, used only to see where each login case lands.
            var domain = NewDomain("cases.owners.test", d => { });
            NewMailbox(domain, "cara@cases.owners.test", "Pw1");
            // Has a target marked True, so login shows that the target will be created instead of
            // offering the form.
            NewMailbox(domain, "cleo@cases.owners.test", "Pw1", "True");
            // The stored password differs from the server's, and the next line gives the server a
            // new one.
            NewMailbox(domain, "cody@cases.owners.test", "Old1");
            // State 4 makes this mailbox refuse login even with the right password.
            NewMailbox(domain, "cole@cases.owners.test", "Pw1", "True", 4);
            foreach (var user in new[] { "cara", "cleo", "cole" }) _app.Servers("adduser", user + "@cases.owners.test", "Pw1");
            _app.Servers("adduser", "cody@cases.owners.test", "New1");

            Assert.Contains("Create my target mailbox", LogIn("cara@cases.owners.test", "Pw1"));
            Assert.Contains("Your target mailbox will be created.", LogIn("cleo@cases.owners.test", "Pw1"));
            // A login with the server's current password is accepted, and that password replaces
            // the stored one.
            Assert.Contains("Create my target mailbox", LogIn("cody@cases.owners.test", "New1"));
            Assert.Equal("New1", Stored("cody@cases.owners.test").MailboxPassword);
            // A wrong password, the state-4 mailbox and an unknown address all get the same
            // message.
            foreach (var wrong in new[] { LogIn("cara@cases.owners.test", "bad"), LogIn("cole@cases.owners.test", "Pw1"), LogIn("nobody@cases.owners.test", "Pw1") })
                Assert.Contains("Invalid mailbox address or password.", wrong);
        }

        [Fact]
        public void OwnerWithAChangedSourcePasswordSeesTheTargetPasswordChange()
        {
            var domain = NewDomain("update.owners.test", d => Target(d, "exch-update.owners.test"));
            // A mailbox with an existing target whose password matches the stored one until the
            // server password changes.
            NewMailbox(domain, "uma@update.owners.test", "Old1", "True");
            Exchange("exch-update.owners.test", "uma@update.owners.test", "Old1");
            _app.Servers("adduser", "uma@update.owners.test", "New1");
            // Passing false leaves the target host without an admin password file, so the update
            // there cannot succeed.
            var lost = NewDomain("lost.owners.test", d => Target(d, "exch-lost.owners.test", false));
            NewMailbox(lost, "lou@lost.owners.test", "Old1", "True");
            _app.Servers("adduser", "lou@lost.owners.test", "New1");

            Assert.Contains("The password of your target mailbox has been updated.", LogIn("uma@update.owners.test", "New1"));
            Assert.Equal("New1", Exchange("exch-update.owners.test", "uma@update.owners.test"));
            var uma = Stored("uma@update.owners.test");
            // A successful update stores the new password and moves the mailbox to state 2.
            Assert.Equal(new object[] { "New1", 2 }, new object[] { uma.MailboxPassword, uma.StateId });

            Assert.Contains("could not be updated.", LogIn("lou@lost.owners.test", "New1"));
            // A failed update keeps the old stored password.
            Assert.Equal("Old1", Stored("lou@lost.owners.test").MailboxPassword);

            // Exchange refuses the change when the target's password is no longer the stored one.
            NewMailbox(domain, "ugo@update.owners.test", "Old1", "True");
            // The target's password no longer matches the stored one, which is why the update
            // below is refused.
            Exchange("exch-update.owners.test", "ugo@update.owners.test", "Other1");
            _app.Servers("adduser", "ugo@update.owners.test", "New1");
            Assert.Contains("could not be updated.", LogIn("ugo@update.owners.test", "New1"));
            Assert.Equal("Old1", Stored("ugo@update.owners.test").MailboxPassword);
        }

        [Fact]
        public void Office365OwnerLogsInOverEwsAndGivesTheTargetMailbox()
        {
            var domain = NewDomain("o365.owners.test", d =>
            {
                // Both source and target are reached over EWS; the Exchange helper below keys the
                // store by each URL's host.
                d.Is360 = true;
                d.MigrationType = MigrationType.EWS;
                d.SourceEWSurl = "https://ews-src.owners.test/EWS/Exchange.asmx";
                d.TargetEWSurl = "https://ews-tenant.owners.test/EWS/Exchange.asmx";
            });
            NewMailbox(domain, "olga@o365.owners.test", null);
            Exchange("ews-src.owners.test", "olga@o365.owners.test", "Src1");
            Exchange("ews-tenant.owners.test", "olga@tenant.owners.test", "Tgt1");
            var browser = _app.Browser();

            var page = WebApp.Post(browser, "/Home/Login", "UserName", "olga@o365.owners.test", "UserPassword", "Src1");
            // After the EWS login the target form is filled in with the source address.
            Assert.Contains("name=\"Office365MailboxAddress\" value=\"olga@o365.owners.test\"", page);
            Assert.Equal("Src1", Stored("olga@o365.owners.test").MailboxPassword);
            page = WebApp.Post(browser, "/Home/OfficeMailboxIndex", "Office365MailboxAddress", "olga@tenant.owners.test", "Office365MailboxPassword", "bad");
            Assert.Contains("Invalid mailbox address or password.", page);
            page = WebApp.Post(browser, "/Home/OfficeMailboxIndex", "Office365MailboxAddress", "olga@tenant.owners.test", "Office365MailboxPassword", "Tgt1");

            // The target is saved after an EWS check of its address and password, with
            // TargetMailbox True and state 2.
            Assert.Contains("Your target mailbox has been saved.", page);
            var olga = Stored("olga@o365.owners.test");
            Assert.Equal(new object[] { "olga@tenant.owners.test", "Tgt1", "True", 2 },
                new object[] { olga.Office365MailboxAddress, olga.Office365MailboxPassword, olga.TargetMailbox, olga.StateId });
        }

        [Fact]
        public void OwnerSignsInThroughTheProviderAndGivesTheTargetByToken()
        {
            var domain = NewDomain("oauth.owners.test", OAuth);
            NewMailbox(domain, "pat@oauth.owners.test", null);
            // A server account for the target address, used by the password form at the end.
            _app.Servers("adduser", "tina@oauth.owners.test", "Tgt1");
            var browser = _app.Browser();

            Assert.Contains("/OAuth/Authorize?domainGuid=" + domain.DomainGuid, WebApp.Get(browser, "/Home/Login/" + domain.DomainGuid));
            // The provider issues tokens prefixed "at-" and "rt-" with a 3600 expiry, and these
            // are stored on the mailbox as its source tokens.
            var page = SignIn(browser, "/OAuth/Authorize?domainGuid=" + domain.DomainGuid, "pat@oauth.owners.test");
            Assert.Contains("/Home/OfficeMailboxIndex?Id=" + domain.DomainGuid + "&amp;email=pat%40oauth.owners.test", page);
            var pat = Stored("pat@oauth.owners.test");
            Assert.Equal(new object[] { "at-pat@oauth.owners.test", "rt-pat@oauth.owners.test", 3600 }, new object[] { pat.access_token, pat.refresh_token, pat.expires_in });

            page = WebApp.Get(browser, "/Home/OfficeMailboxIndex?Id=" + domain.DomainGuid + "&email=pat%40oauth.owners.test");
            // The target popup for the domain; in the HTML the & is written as &amp;, as the next
            // line checks.
            var popup = "/OAuth/Authorize?domainId=" + domain.DomainId + "&isTarget=true";
            Assert.Contains(popup.Replace("&", "&amp;"), page);
            page = SignIn(browser, popup, "tina@oauth.owners.test");
            // The popup page hands the target's access token back to the opener page through
            // script.
            Assert.Contains("put(\"TargetAccessToken\", \"at-tina@oauth.owners.test\");", page);
            page = WebApp.Post(browser, "/Home/OfficeMailboxIndex", "MailboxAddress", "pat@oauth.owners.test", "SourceServerOAuthType", "True",
                "Office365MailboxAddress", "tina@oauth.owners.test", "TargetAccessToken", "at-tina@oauth.owners.test",
                "TargetRefreshToken", "rt-tina@oauth.owners.test", "TargetTokenExpireIn", "3600");
            Assert.Contains("Your target mailbox has been saved.", page);
            pat = Stored("pat@oauth.owners.test");
            Assert.Equal(new object[] { "tina@oauth.owners.test", "at-tina@oauth.owners.test", "rt-tina@oauth.owners.test", 2 },
                new object[] { pat.Office365MailboxAddress, pat.TargetAccessToken, pat.TargetRefreshToken, pat.StateId });
            // A browser that did not sign in as pat cannot give pat's target.
            WebApp.Post(_app.Browser(), "/Home/OfficeMailboxIndex", "MailboxAddress", "pat@oauth.owners.test", "Office365MailboxAddress", "eve@oauth.owners.test",
                "TargetAccessToken", "at-eve@oauth.owners.test");
            // A browser with no sign-in leaves the stored target token unchanged.
            Assert.Equal("at-tina@oauth.owners.test", Stored("pat@oauth.owners.test").TargetAccessToken);
            // Without a MailboxAddress the post saves nothing either.
            Assert.DoesNotContain("Your target mailbox has been saved.", WebApp.Post(_app.Browser(), "/Home/OfficeMailboxIndex",
                "Office365MailboxAddress", "eve@oauth.owners.test", "TargetAccessToken", "at-eve@oauth.owners.test"));

            // Once the target is stored, the project link's password form checks that target.
            page = WebApp.Post(browser, "/Home/OfficeMailboxIndex", "MailboxAddress", "pat@oauth.owners.test", "SourceServerOAuthType", "True",
                "Office365MailboxAddress", "", "Office365MailboxPassword", "Tgt1");
            Assert.Contains("Your target mailbox has been saved.", page);
            Assert.Equal("Tgt1", Stored("pat@oauth.owners.test").Office365MailboxPassword);
        }

        [Fact]
        public void ProviderSignInRefusesWhatTheCodeRefusesAndGmailReadsTheProfile()
        {
            var domain = NewDomain("refuse.owners.test", OAuth);
            // A Gmail source host makes the app read a profile for the access token; that profile
            // names another address below.
            var gmail = NewDomain("gmail.owners.test", d => { OAuth(d); d.SourceServer = "imap.gmail.com"; d.SourceServerPort = 993; d.SourceServerPortType = "True"; });
            NewMailbox(gmail, "gina@gmail.owners.test", null);
            var profile = Path.Combine(_app.RunDir, "google", "at-gina@gmail.owners.test");
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "profile.json"), "{\"emailAddress\":\"someone.else@gmail.owners.test\"}");
            var browser = _app.Browser();

            // A state the app did not issue is refused before any token exchange.
            var page = WebApp.Post(browser, "/OAuth/Token", "code", "forged", "state", domain.DomainId + ",False,");
            Assert.Contains("The sign-in failed: The answer does not belong to a sign-in started here.", page);
            Assert.Contains("not part of the migration project", SignIn(browser, "/OAuth/Authorize?domainGuid=" + domain.DomainGuid, "stranger@refuse.owners.test"));
            // The id_token names a mailbox of the project; the Gmail profile of the access token does not.
            Assert.Contains("not part of the migration project", SignIn(browser, "/OAuth/Authorize?domainGuid=" + gmail.DomainGuid, "gina@gmail.owners.test"));
            // No access token is kept for a refused Gmail sign-in.
            Assert.Equal("", Stored("gina@gmail.owners.test").access_token);
        }

        [Fact]
        public void GmailOwnerIsSentToGoogleWithTheConfiguredClients()
        {
            var admin = _app.Admin();
            // Stores Google client ids and redirect URIs for contacts, calendar and tasks, which
            // the three redirects below are built from.
            WebApp.Post(admin, "/Configuration/AddContactConfigurations", "GoogleClientId", "contacts-id", "GoogleClientSecret", "s1", "BaseUri", "https://www.google.com",
                "RedirectUri", _app.Url + "/Home/AccessToken", "ApplicationName", "Migrator");
            WebApp.Post(admin, "/Configuration/AddCalendarConfigurations", "GoogleCalendarClientId", "calendar-id", "GoogleCalendarClientSecret", "s2",
                "GoogleCalendarRedirectUri", _app.Url + "/Home/CalendarAccessToken");
            WebApp.Post(admin, "/Configuration/AddTasksConfigurations", "GoogleTaskClientId", "tasks-id", "GoogleTaskClientSecret", "s3",
                "GoogleTaskRedirectUri", _app.Url + "/Home/TaskAccessToken");
            NewMailbox(NewDomain("google.owners.test", d => d.Is360 = true), "gus@gmail.com", null);
            _app.Servers("adduser", "gus@gmail.com", "Gus1");
            // This client does not follow redirects, so each Location header can be read.
            var owner = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(_app.Url) };
            Func<HttpResponseMessage, string> location = r => r.Headers.Location.ToString();

            // Logging in with a gmail.com address on a 360 domain redirects to AddTargetMailbox.
            Assert.EndsWith("/Home/AddTargetMailbox", location(owner.PostAsync("/Home/Login", new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("UserName", "gus@gmail.com"),
                new System.Collections.Generic.KeyValuePair<string, string>("UserPassword", "Gus1")
            })).Result));
            Assert.Contains("href=\"/Home/CCTGoogle\"", WebApp.Get(owner, "/Home/OfficeMailboxIndex"));
            var page = WebApp.Get(owner, "/Home/CCTGoogle");
            foreach (var action in new[] { "OAuthContacts", "OAuthCalendar", "OAuthTasks" }) Assert.Contains("href=\"/Home/" + action + "\"", page);

            // The contacts redirect uses the older auth endpoint with the contacts client id,
            // redirect URI and offline access.
            Assert.Equal("https://accounts.google.com/o/oauth2/auth?redirect_uri=" + _app.Url + "/Home/AccessToken&response_type=code&client_id=contacts-id"
                + "&scope=https://www.google.com/m8/feeds/&approval_prompt=force&access_type=offline", location(owner.GetAsync("/Home/OAuthContacts").Result));
            // Calendar and tasks use the account-chooser endpoint, each with its own client id,
            // redirect URI and scope.
            var chooser = "https://accounts.google.com/o/oauth2/v2/auth/oauthchooseaccount?access_type=offline&response_type=code&client_id=";
            Assert.Equal(chooser + "calendar-id&redirect_uri=" + _app.Url + "/Home/CalendarAccessToken&scope=https://www.googleapis.com/auth/calendar&flowName=GeneralOAuthFlow",
                location(owner.GetAsync("/Home/OAuthCalendar").Result));
            Assert.Equal(chooser + "tasks-id&redirect_uri=" + _app.Url + "/Home/TaskAccessToken&scope=https://www.googleapis.com/auth/tasks&flowName=GeneralOAuthFlow",
                location(owner.GetAsync("/Home/OAuthTasks").Result));
        }

        /// <summary>A domain of its own, GUID "g-name", whose source and target are dovecot, set up as the admin's pages store it.</summary>
        private Domain NewDomain(string name, Action<Domain> set)
        {
            var domains = new DomainBusinessLayer();
            // The first save carries only name and GUID; reloading by GUID gets the DomainId the
            // store assigned, which the second save and every test rely on.
            domains.AddUpdate(new Domain { DomainName = name, DomainGuid = "g-" + name });
            var domain = domains.GetDomainByGuid("g-" + name);
            // Source and target both point at the fixture's local IMAP port with SSL off
            // ("False").
            domain.SourceServer = domain.TargetServer = "127.0.0.1";
            domain.SourceServerPort = domain.TargetServerPort = _app.ImapPort;
            domain.SourceServerPortType = domain.TargetServerPortType = "False";
            set(domain);
            // The second save stores the server settings and whatever the set action changed.
            domains.AddUpdate(domain);
            return domain;
        }

        /// <summary>Target Exchange for remote PowerShell, with its admin mailbox in the store unless the server is to be missing.</summary>
        private void Target(Domain domain, string host, bool exists = true)
        {
            domain.TargetServer = host;
            // The admin account is the host's "admin@" address with a fixed password.
            domain.TargetExchangeUserName = "admin@" + host;
            domain.TargetExchangePassword = "Admin1";
            // Without the admin password file, an Exchange action on this host fails.
            if (exists) Exchange(host, "admin@" + host, "Admin1");
        }

        /// <summary>Source and target sign in through the OAuthProvider stand-in.</summary>
        private void OAuth(Domain domain)
        {
            // "True" selects OAuth on both sides; the settings JSON gives the client, the
            // provider's discovery document on the fixture's OAuth port, and the scopes.
            domain.SourceServerAuthType = domain.TargetServerAuthType = "True";
            domain.SourceServerOAuthSettings = domain.TargetServerOAuthSettings = "[{\"Key\":\"ClientID\",\"Value\":\"migrator\"},{\"Key\":\"Client Secret\",\"Value\":\"secret\"},"
                + "{\"Key\":\"Discovery Document URI\",\"Value\":\"http://127.0.0.1:" + _app.OAuthPort + "/.well-known/openid-configuration\"},"
                + "{\"Key\":\"Additional Scopes\",\"Value\":\"openid offline_access IMAP.AccessAsUser.All\"}]";
        }

        private static void NewMailbox(Domain domain, string address, string password, string target = "False", int state = 1)
        {
            // By default the mailbox has no target ("False") and state 1.
            new MailboxBusinessLayer().AddMailbox(new Mailbox { DomainId = domain.DomainId, MailboxAddress = address, MailboxPassword = password, TargetMailbox = target, StateId = state });
        }

        private static Mailbox Stored(string address)
        {
            // Looks the mailbox up by address alone.
            return new MailboxBusinessLayer().GetMailbox(new Mailbox { MailboxAddress = address });
        }

        /// <summary>The password of a mailbox in the Exchange stand-in's store; sets it first when given.</summary>
        private string Exchange(string host, string address, string password = null)
        {
            // The store path is RunDir/exchange/host/address/.password.
            var file = Path.Combine(_app.RunDir, "exchange", host, address, ".password");
            if (password != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, password);
            }
            // Always reads the file back, so it throws when the mailbox does not exist in the
            // store.
            return File.ReadAllText(file);
        }

        private string LogIn(string address, string password)
        {
            // A new browser for each login, so no cookie from one case affects the next.
            return WebApp.Post(_app.Browser(), "/Home/Login", "UserName", address, "UserPassword", password);
        }

        /// <summary>Follows the app's redirect to the provider, signs in there as the user and posts the provider's answer
        /// back to the app (as the browser's form_post does); returns the app's page.</summary>
        private string SignIn(HttpClient browser, string authorize, string user)
        {
            // The app's authorize step yields a page carrying the redirect_uri and state the
            // provider needs.
            var page = WebApp.Get(browser, authorize);
            // Signs in at the provider with the user name only; its answer is a form holding the
            // code, the state and the app's action URL.
            page = WebApp.Post(browser, "http://127.0.0.1:" + _app.OAuthPort + "/authorize", "username", user,
                "redirect_uri", Field(page, "name=\"redirect_uri\" value"), "state", Field(page, "name=\"state\" value"));
            // Posts that form to the app, as the browser's form_post would.
            return WebApp.Post(browser, Field(page, "action"), "code", Field(page, "name=\"code\" value"), "state", Field(page, "name=\"state\" value"));
        }

        private static string Field(string page, string attribute)
        {
            // Takes the first attribute="..." value and HTML-decodes it; with no match the group
            // is empty, so an empty string is returned.
            return WebUtility.HtmlDecode(Regex.Match(page, attribute + "=\"([^\"]*)\"").Groups[1].Value);
        }
    }
}
