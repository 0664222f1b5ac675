// Stands in for the Exchange server's mailbox database: the one store on disk that both the EWS and the
// remote PowerShell stand-ins work on. Layout: <EXCHANGE_STORE_ROOT>/<server host>/<smtp address>/ is a
// mailbox (its password in ".password"); folders are directories; an item is "<stem>.json" (a message also
// has "<stem>.eml" with its MIME).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace ExchangeStub
{
    internal static class Store
    {
        internal static readonly string[] WellKnown =
            { "Inbox", "Sent Items", "Deleted Items", "Drafts", "Outbox", "Junk Email", "Calendar", "Contacts", "Tasks", "Notes", "Journal" };

        internal static string Root
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("EXCHANGE_STORE_ROOT");
                return string.IsNullOrEmpty(r) ? Path.Combine(Path.GetTempPath(), "exchange-store") : r;
            }
        }

        internal static string HostDir(string host) { return Path.Combine(Root, host.ToLowerInvariant()); }

        internal static string MailboxDir(string host, string address) { return Path.Combine(HostDir(host), address.ToLowerInvariant()); }

        internal static bool HostExists(string host) { return Directory.Exists(HostDir(host)); }

        internal static bool Exists(string host, string address)
        {
            return address != null && File.Exists(Path.Combine(MailboxDir(host, address), ".password"));
        }

        internal static string[] Mailboxes(string host)
        {
            if (!HostExists(host)) return new string[0];
            return Directory.GetDirectories(HostDir(host)).Select(Path.GetFileName).Where(a => Exists(host, a))
                .OrderBy(a => a, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The mailbox a login or identity names: "user@domain", "DOMAIN\user" or "user" (local part).</summary>
        internal static string Find(string host, string user)
        {
            if (string.IsNullOrWhiteSpace(user)) return null;
            user = user.Trim().ToLowerInvariant();
            int i = user.IndexOf('\\');
            if (i >= 0) user = user.Substring(i + 1);
            if (user.Contains("@")) return Exists(host, user) ? user : null;
            var m = Mailboxes(host).Where(a => a.StartsWith(user + "@", StringComparison.Ordinal)).ToArray();
            return m.Length == 1 ? m[0] : null;
        }

        internal static bool CheckPassword(string host, string address, string password)
        {
            return Exists(host, address) && password != null
                && File.ReadAllText(Path.Combine(MailboxDir(host, address), ".password")).TrimEnd('\r', '\n') == password;
        }

        /// <summary>The mailbox address the user name and password log in to, or null.</summary>
        internal static string Login(string host, string user, string password)
        {
            var a = Find(host, user);
            return CheckPassword(host, a, password) ? a : null;
        }

        internal static void SetPassword(string host, string address, string password)
        {
            var dir = MailboxDir(host, address);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ".password"), password);
            EnsureFolders(dir);
        }

        internal static void EnsureFolders(string mailboxDir)
        {
            foreach (var f in WellKnown) Directory.CreateDirectory(Path.Combine(mailboxDir, f));
        }

        internal static string Read(SecureString s)
        {
            if (s == null) return null;
            IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(s);
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
        }
    }
}
