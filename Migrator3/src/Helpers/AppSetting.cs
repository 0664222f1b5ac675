using System;
using System.Web;
using Microsoft.Win32;

namespace Migrator3.Helpers
{
    /// <summary>
    /// The scheduler's install settings (install folder from the registry) with what the web app
    /// adds: the connection string of the install folder's Web.config, which both parts read, and
    /// the portal address that the scheduler's mails link to.
    /// </summary>
    public class AppSetting : Migrattion_Scheduler.Helper.AppSetting
    {
        public string GetConnectionString()
        {
            return new Migrator_Scheduler.Helper.GetConnection().GetConnectionString();
        }

        /// <summary>
        /// Writes the current request's base URL to the registry value AppURL, which the scheduler
        /// reads for the links in its notification mails.
        /// </summary>
        public void UpdateAppUrl()
        {
            var baseUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\MailboxMigration"))
            {
                key.SetValue("AppURL", baseUrl);
            }
        }
    }
}
