extern alias scheduler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Linq;
using System.Net.Mail;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using S22.Imap;
using Sched = scheduler::Migrator_Scheduler.BusinessLayer;

namespace Migrator.Tests
{
    /// <summary>IMAP domains and mailboxes on the test dovecot, made with the web app's own code, and the scheduler's pass.</summary>
    public partial class WebApp
    {
        /// <summary>An IMAP domain whose source and target are the test dovecot; returns its id.</summary>
        public int ImapDomain(string name, bool is365, Action<Domain> more = null)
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
            m.MailboxId = MailboxOf(address).MailboxId;
            new MailboxBusinessLayer().AddUpdate(m);
            return m.MailboxId;
        }

        public Mailbox MailboxOf(string address)
        {
            return new MailboxBusinessLayer().GetMailbox(new Mailbox { MailboxAddress = address });
        }

        /// <summary>One scheduler pass for the domain, as Program.Main runs it behind the licence check.</summary>
        public void SchedulerPass(int domainId)
        {
            var mailboxes = new Sched.MailboxBusinessLayer();
            var domains = new Sched.DomainBusinessLayer();
            mailboxes.DalvotiaBhaiSatisfaction(domainId);
            domains.SchedulerUpdate(domainId);
            mailboxes.MigrateMailboxes(domainId);
            domains.SchedulerUpdate(domainId);
        }

        /// <summary>The web app's SMTP settings (tblConfig section 1): the test's sink when given its port.</summary>
        public void UseSmtp(int port)
        {
            var config = new ConfigurationBusinessLayer();
            var s = config.GetSMTPConfig(1);
            s.SMTPserver = "127.0.0.1";
            s.SMTPport = port.ToString();
            s.UseSSL = "False";
            s.EmailAddress = "migration@example.test";
            s.EmailPassword = "smtp-secret";
            config.AddSmtpConfig(s);
        }

        /// <summary>The mails the SMTP sink received for the address.</summary>
        public string[] MailsTo(string to)
        {
            var dir = Path.Combine(RunDir, "servers", "smtp", "new");
            return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).Where(m => m.Contains("To: " + to)).ToArray() : new string[0];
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

        /// <summary>A sign-in provider that refuses every token request; returns its discovery document's URL.
        /// The forms posted to its token endpoint land in <paramref name="posts"/>.</summary>
        public string RefusingProvider(List<string> posts)
        {
            var url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var c = listener.GetContext();
                    var token = c.Request.Url.AbsolutePath == "/token";
                    if (token) posts.Add(new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.StatusCode = token ? 400 : 200;
                    var body = Encoding.UTF8.GetBytes(token ? "{\"error\":\"invalid_grant\"}" : "{\"token_endpoint\":\"" + url + "token\"}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url + ".well-known/openid-configuration";
        }

        public ImapClient Imap(string address, string password)
        {
            return new ImapClient("127.0.0.1", ImapPort, address, password, AuthMethod.Login, false);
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
