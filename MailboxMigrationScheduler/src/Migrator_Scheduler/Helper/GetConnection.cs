/*
 * Reads scheduler settings from the installation. The database connection string comes from
 * Web.config and the mail settings from EmailNotification.config, both in the folder named by the
 * InstallPath registry value. The application URL is read straight from the registry. Each getter
 * reloads its file from disk and selects one element by XPath, so file edits are seen on the next
 * call.
 */
using Microsoft.Win32;
using System.Xml;

namespace Migrator_Scheduler.Helper
{
    class GetConnection
    {
        private static readonly Migrator_Scheduler.Helper.GetConnection NewConnection = new Migrator_Scheduler.Helper.GetConnection();
        private static readonly string _connectionString = NewConnection.GetConnectionString();
        public string GetConnectionString()
        {
            // Plain concatenation, so the install path must end with a backslash, as the registry
            // default does.
            string configFilePath = GetInstalfolderpath() + "Web.config";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(configFilePath);

            string xmlPath = "/configuration/connectionStrings/add[@name='MigratorDB']";
            // If the MigratorDB element or its attribute is missing, SelectSingleNode or the
            // indexer yields null and this throws NullReferenceException.
            return xmldoc.SelectSingleNode(xmlPath).Attributes["connectionString"].Value;
        }
        /// <summary>
        /// GetAddress, Getpassword, Getserver and Getport differ only in the appSettings key; each
        /// returns the value attribute as text, so the port comes back as a string.
        /// </summary>
        public string GetAddress()
        {
            string configFilePath = GetInstalfolderpath() + "EmailNotification.config";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(configFilePath);

            string xmlPath = "/configuration/appSettings/add[@key='EmailAddress']";
            return xmldoc.SelectSingleNode(xmlPath).Attributes["value"].Value;
        }

        public string Getpassword()
        {
            string configFilePath = GetInstalfolderpath() + "EmailNotification.config";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(configFilePath);

            string xmlPath = "/configuration/appSettings/add[@key='EmailPassword']";
            return xmldoc.SelectSingleNode(xmlPath).Attributes["value"].Value;
        }

        public string Getserver()
        {
            string configFilePath = GetInstalfolderpath() + "EmailNotification.config";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(configFilePath);

            string xmlPath = "/configuration/appSettings/add[@key='SMTPserver']";
            return xmldoc.SelectSingleNode(xmlPath).Attributes["value"].Value;
        }

        public string Getport()
        {
            string configFilePath = GetInstalfolderpath() + "EmailNotification.config";
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(configFilePath);

            string xmlPath = "/configuration/appSettings/add[@key='SMTPport']";
            return xmldoc.SelectSingleNode(xmlPath).Attributes["value"].Value;
        }


        public string GetInstalfolderpath()
        {
            const string BaseRegistryKey = @"SOFTWARE\MailboxMigration";
            // Reads the 64-bit HKLM view so a 32-bit process sees the same key. A missing
            // InstallPath value falls back to the default folder, but a missing key makes
            // OpenSubKey return null and this throws.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(BaseRegistryKey).GetValue("InstallPath", @"C:\Program Files\Mailbox Migration\").ToString();
        }

        public string GetApiUrl()
        {
            const string BaseRegistryKey = @"SOFTWARE\MailboxMigration";
            // AppURL has no default, so if the value is absent GetValue returns null and ToString
            // throws.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(BaseRegistryKey).GetValue("AppURL").ToString();
        }
    }
}
