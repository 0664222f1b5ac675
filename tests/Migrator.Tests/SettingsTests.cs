/*
 * Checks the configuration and licence pages end to end. Each test posts forms through the admin
 * browser from the shared WebApp, then reads back both the rendered page and the stored values
 * through the data and business layers. WebApp.Post takes field names and values in alternating
 * order. Settings live in tblConfig rows grouped by ConfigSectionId, and the section numbers used
 * here (1, 2, 3) match the SectionId values in the pages' query strings.
 */
using System.Linq;
using Migrator3.BusinessLayer;
using Migrator3.DataAccessLayer;
using Xunit;

namespace Migrator.Tests
{
    [Collection("web")]
    public class SettingsTests
    {
        private readonly WebApp _app;

        public SettingsTests(WebApp app)
        {
            _app = app;
        }

        [Fact]
        public void SmtpSettingsFromTheMenuAreSavedWithTheirPasswordEncrypted()
        {
            var browser = _app.Admin();
            const string link = "/Configuration/AddSMTPSettings?SectionId=1&SectionName=SMTP+Settings";
            // The home page's link is HTML-encoded, so its ampersand appears as &amp; in the
            // markup.
            Assert.Contains(link.Replace("&", "&amp;"), WebApp.Get(browser, "/Home/Index"));
            Assert.Contains("<h2>SMTP Settings</h2>", WebApp.Get(browser, link));

            Assert.Contains("<p class=\"success\">Saved.</p>", WebApp.Post(browser, "/Configuration/AddSMTPSettings", "SMTPserver", "127.0.0.1", "SMTPport", _app.SmtpPort.ToString(),
                "UseSSL", "False", "EmailAddress", "sender@smtp.test", "EmailPassword", "smtp-secret"));
            Assert.Contains("value=\"sender@smtp.test\"", WebApp.Get(browser, link));
            // The raw row read through DALConfigurations must differ from the typed password,
            // while GetSMTPConfig returns it as typed, so the value is stored encoded and decoded
            // on read.
            Assert.NotEqual("smtp-secret", new DALConfigurations().GetConfig(1)[4].Value);
            Assert.Equal("smtp-secret", new ConfigurationBusinessLayer().GetSMTPConfig(1).EmailPassword);
        }

        [Fact]
        public void NotificationAndTokenExpiryTextsShowAndSaveWhatIsTyped()
        {
            var browser = _app.Admin();
            // Both texts keep @ placeholders and parentheses, which must come back unchanged on
            // the page and in storage.
            Assert.Contains("Saved.", WebApp.Post(browser, "/Configuration/AddNotificationEmail", "EmailText", "Hello @mailbox, go to @url (h2)."));
            Assert.Contains("Saved.", WebApp.Post(browser, "/Configuration/AddExpireTokenEmail", "ExpireEmailValue", "Sign in again, @mailbox (h2)."));

            // One page shows both texts, each as the body of its own textarea.
            var page = WebApp.Get(browser, "/Configuration/AddNotificationEmail?SectionId=2&SectionName=Notification+Email");
            Assert.Contains(">Hello @mailbox, go to @url (h2).</textarea>", page);
            Assert.Contains(">Sign in again, @mailbox (h2).</textarea>", page);
            var saved = new ConfigurationBusinessLayer().GetEmailConfig(2);
            Assert.Equal("Hello @mailbox, go to @url (h2).", saved.Value);
            Assert.Equal("Sign in again, @mailbox (h2).", saved.ExpireEmailValue);

            // Without its row the token-expiry text is not saved, and the page comes back through AddExpireTokenEmail's own view.
            WebApp.Sql("UPDATE tblConfig SET ConfigSectionId = @0 WHERE Name = @1", 0, "ExpireTokenEmail");
            // The finally block puts the row back in section 2, because the database is shared by
            // the other tests in the collection and GetEmailConfig(2) finds the row only there.
            try
            {
                Assert.Contains("The text could not be saved.", WebApp.Post(browser, "/Configuration/AddExpireTokenEmail", "ExpireEmailValue", "lost"));
            }
            finally
            {
                WebApp.Sql("UPDATE tblConfig SET ConfigSectionId = @0 WHERE Name = @1", 2, "ExpireTokenEmail");
            }
        }

        [Fact]
        public void GoogleCredentialsConfigureTheGoogleServices()
        {
            var browser = _app.Admin();
            Assert.Equal("{\"Success\":true}", WebApp.Post(browser, "/Configuration/AddContactConfigurations", "GoogleClientId", "contacts-id", "GoogleClientSecret", "contacts-secret",
                "BaseUri", _app.Url, "RedirectUri", _app.Url + "/Home/AccessToken", "ApplicationName", "Migrator"));
            Assert.Equal("{\"Success\":true}", WebApp.Post(browser, "/Configuration/AddCalendarConfigurations", "GoogleCalendarClientId", "calendar-id",
                "GoogleCalendarClientSecret", "calendar-secret", "GoogleCalendarRedirectUri", _app.Url + "/Home/CalendarAccessToken"));
            Assert.Equal("{\"Success\":true}", WebApp.Post(browser, "/Configuration/AddTasksConfigurations", "GoogleTaskClientId", "tasks-id",
                "GoogleTaskClientSecret", "tasks-secret", "GoogleTaskRedirectUri", _app.Url + "/Home/TaskAccessToken"));

            // The three posts save into section 3, and GetGoogleConfig returns them as one object;
            // one field from each post is compared in a single array assertion.
            var saved = new ConfigurationBusinessLayer().GetGoogleConfig(3);
            Assert.Equal(new[] { "contacts-id", "Migrator", "calendar-secret", _app.Url + "/Home/TaskAccessToken" },
                new[] { saved.GoogleClientId, saved.ApplicationName, saved.GoogleCalendarClientSecret, saved.GoogleTaskRedirectUri });
            // The ids are sorted so that the assertion does not depend on the order ListServices
            // returns them in.
            Assert.Equal(new[] { 1, 2, 3 }, new UserBusinessLayer().ListServices().Select(s => s.ServiceId).OrderBy(i => i));
            Assert.Contains("value=\"calendar-id\"", WebApp.Get(browser, "/Configuration/AddGoogleCredentials?SectionId=3&SectionName=Google+Credentials"));
        }

        [Fact]
        public void LicencePagesShowTheRefusalAndNoneFails()
        {
            var browser = _app.Admin();
            var activation = WebApp.Get(browser, "/License/Activation");
            Assert.Contains("<td>No licence key</td>", activation);
            Assert.Contains("disabled=\"disabled\">Activate on this server", activation);

            // The activation attempt is refused, and the same page reports the reason and a
            // mailbox count of 0 instead of failing.
            var refused = WebApp.Post(browser, "/License/Activation", "Company", "Acme", "EmailAddress", "it@acme.test", "PhoneNo", "1", "OldLicenseKey", "KEY-123");
            Assert.Contains("The licence was not activated: No licence: the licence server refused the request.", refused);
            Assert.Contains("<th>Mailboxes available</th><td>0 Mailboxes</td>", refused);

            Assert.Contains("<p class=\"error\">No licence: the licence server refused the request.</p>", WebApp.Get(browser, "/License/LicenseDetails"));
            Assert.Contains("<h2>Licence</h2>", WebApp.Get(browser, "/License/Details"));
            // Each of these pages renders the no-key row when no licence exists.
            foreach (var path in new[] { "/License/ActivatedLicense", "/License/UpgradeLicense", "/License/DeActivatedLicense" })
            {
                Assert.Contains("<td>No licence key</td>", WebApp.Get(browser, path));
            }
        }

        [Fact]
        public void TheInvalidRequestPageNamesTheDomain()
        {
            var browser = _app.Admin();
            // The type and id from the query string go into the message; with neither, the generic
            // text is shown.
            Assert.Contains("The domain 4711 was not found, or you may not open it.", WebApp.Get(browser, "/Home/InvalidRequest?type=Domain&id=4711"));
            Assert.Contains("The request is not valid.", WebApp.Get(browser, "/Home/InvalidRequest"));
        }
    }
}
