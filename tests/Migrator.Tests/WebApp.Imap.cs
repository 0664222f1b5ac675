using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using S22.Imap;

namespace Migrator.Tests
{
    /// <summary>IMAP domains and mailboxes on the test dovecot, made with the web app's own code, for the scheduler's pass.</summary>
    public partial class WebApp
    {
        /// <summary>An IMAP domain whose source and target are the test dovecot; returns its id.</summary>
        public int PassDomain(string name, bool is365, Action<Domain> more = null)
        {
            var domains = new DomainBusinessLayer();
            var d = new Domain
            {
                DomainName = name, SourceServer = "127.0.0.1", SourceServerPort = ImapPort, SourceServerPortType = "False",
                TargetServer = "127.0.0.1", TargetServerPort = ImapPort, TargetServerPortType = "False", Is360 = is365,
                DomainGuid = Guid.NewGuid().ToString("N"), MigrationType = MigrationType.IMAP
            };
            more?.Invoke(d);
            domains.AddUpdate(d);
            d.DomainId = domains.GetDomainIdByServerNames(name);
            domains.AddUpdate(d);
            return d.DomainId;
        }

        /// <summary>A mailbox of the domain (notified and with its target unless changed); returns its id.</summary>
        public int ImapMailbox(int domainId, string address, string password, Action<Mailbox> more = null)
        {
            var m = new Mailbox { DomainId = domainId, MailboxAddress = address, MailboxPassword = password, TargetMailbox = "True", SendNotification = "True" };
            more?.Invoke(m);
            new MailboxBusinessLayer().AddMailbox(m);
            m.MailboxId = FindMailbox(address).MailboxId;
            new MailboxBusinessLayer().AddUpdate(m);
            return m.MailboxId;
        }

        /// <summary>The notice (or token-expiry) text the web app holds, made out for the address and link.</summary>
        public static string NoticeText(bool expiry, string address, string url)
        {
            var texts = new ConfigurationBusinessLayer().GetEmailConfig(2);
            return (expiry ? texts.ExpireEmailValue : texts.Value).Replace("@mailbox", address).Replace("@url", url);
        }

        public string[] ErrorsOf(string domain)
        {
            return new ErrorLogsBusinessLayer().ListErrorLogs(null, 100, 1, domain).Select(e => e.ErrorName + ": " + e.MailboxAddress).ToArray();
        }

        /// <summary>Signs the user in once at the OAuthProvider stand-in, which from then on renews the user's tokens.</summary>
        public void ProviderSignIn(string user)
        {
            var provider = "http://127.0.0.1:" + OAuthPort;
            var page = Post(Browser(), provider + "/authorize", "username", user, "redirect_uri", Url, "state", "s");
            Post(Browser(), provider + "/token", "grant_type", "authorization_code", "code", Regex.Match(page, "name=\"code\" value=\"([^\"]*)\"").Groups[1].Value);
        }

        public ImapClient Imap(string address, string password)
        {
            return new ImapClient("127.0.0.1", ImapPort, address, password, AuthMethod.Login, false);
        }

        /// <summary>A loopback port that passes IMAP on to the test dovecot and, once, drops the connection
        /// that uploads the message with this subject; returns the port.</summary>
        public int DroppingImap(string subject)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var dropped = 0;
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var server = new TcpClient("127.0.0.1", ImapPort);
                    Action<Stream, Stream, bool> pump = (from, to, watch) => new Thread(() =>
                    {
                        var seen = "";
                        var buffer = new byte[65536];
                        try
                        {
                            for (int n; (n = from.Read(buffer, 0, buffer.Length)) > 0; to.Write(buffer, 0, n))
                            {
                                seen += Encoding.ASCII.GetString(buffer, 0, n);
                                if (watch && seen.Contains("Subject: " + subject) && Interlocked.Exchange(ref dropped, 1) == 0) break;
                            }
                        }
                        catch (Exception) { }
                        client.Close();
                        server.Close();
                    }) { IsBackground = true }.Start();
                    pump(client.GetStream(), server.GetStream(), true);
                    pump(server.GetStream(), client.GetStream(), false);
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Puts a message into the folder (made when missing) of the mailbox.</summary>
        public static void Put(ImapClient imap, string folder, string subject, bool seen = false, int size = 10)
        {
            if (!imap.ListMailboxes().Contains(folder)) imap.CreateMailbox(folder);
            int stored;
            imap.StoreMessage(new MailMessage("sender@example.test", "owner@example.test", subject, new string('x', size)), out stored, "", seen, folder);
        }

        /// <summary>Subjects of the folder's messages, "*" after those seen.</summary>
        public static string[] Subjects(ImapClient imap, string folder)
        {
            var seen = imap.Search(SearchCondition.Seen(), folder).ToList();
            string flags;
            return imap.Search(SearchCondition.All(), folder).Select(u => imap.GetMessageEx(u, out flags, false, folder).Subject + (seen.Contains(u) ? "*" : "")).ToArray();
        }
    }
}
