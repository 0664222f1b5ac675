/*
 * Reads or creates a machine-wide id in the registry and checks whether a support date has passed.
 * GetServerGuid opens HKLM\SOFTWARE\MailboxMigration in the 64-bit view for writing, creates the
 * key if it is missing, and on first use stores a new GUID under ServerGuid, so later calls return
 * the same value. Any failure, such as missing write access, returns null.
 */
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Migrattion_Scheduler.Helper
{
    public class ServerHelper
    {
        public string GetServerGuid()
        {
            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey customSoftware = localKey.OpenSubKey("SOFTWARE\\MailboxMigration", true);

                if (customSoftware == null)
                {
                    customSoftware = localKey.CreateSubKey("SOFTWARE\\MailboxMigration");
                }

                object value = customSoftware.GetValue("ServerGuid");

                if (value == null)
                {
                    Guid guid = Guid.NewGuid();
                    customSoftware.SetValue("ServerGuid", guid.ToString());
                    return guid.ToString();
                }

                return value.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsExpired(string ssupDate)
        {
            try
            {
                DateTime dt;
                // If the text does not match the format, dt stays DateTime.MinValue and the date
                // counts as expired; a null argument throws on Trim and returns false.
                DateTime.TryParseExact(ssupDate.Trim(), "ddd MMM dd HH:mm:ss yyyy", null, DateTimeStyles.None, out dt);
                return DateTime.Now > dt;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
