/*
 * Builds the fixtures of the mailbox tests by calling the web app's and the scheduler's business
 * layers directly rather than going through pages. Each domain is saved twice: first by name, so
 * it gets an id, then again after a callback fills in its server settings. Mailboxes are likewise
 * read back by address after they are added, so callers get stored rows with ids. The IMAP helpers
 * open a client on dovecot through Imap(address, password), do one job and log out.
 */
extern alias scheduler;
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Mailbox = Migrator3.Models.Mailbox;
using SchedulerMailboxes = scheduler::Migrator_Scheduler.BusinessLayer.MailboxBusinessLayer;

namespace Migrator.Tests
{
    /// <summary>
    /// Setup of the mailbox tests: domains made through the domain classes, mailboxes as AddMailbox writes them,
    /// folder progress as the scheduler writes it, messages on dovecot and in the Exchange stand-in, SMTP settings.
    /// </summary>
    public partial class WebApp
    {
        /// <summary>
        /// Saves a domain that has only its name, then reads it back by that name to get the stored
        /// row with its id. After servers edits that row, it is saved again, and the result is read
        /// once more so the caller holds what was stored.
        /// </summary>
        public Domain MailboxDomain(string name, Action<Domain> servers)
        {
            var domains = new DomainBusinessLayer();
            domains.AddUpdate(new Domain { DomainName = name });
            var domain = domains.GetDomain(domains.GetDomainIdByServerNames(name));
            servers(domain);
            domains.AddUpdate(domain);
            return domains.GetDomain(domain.DomainId);
        }

        /// <summary>Source and target on dovecot; with is360 the target mailbox is the Office365 address.</summary>
        public Domain ImapDomain(string name, bool is360 = false)
        {
            return MailboxDomain(name, d => Imap(d, is360));
        }

        /// <summary>
        /// Points both the source and the target at the loopback dovecot on ImapPort, with the same
        /// "False" port type that PassDomain uses; is360 is the only value the caller picks.
        /// </summary>
        public void Imap(Domain d, bool is360 = false)
        {
            d.SourceServer = d.TargetServer = "127.0.0.1";
            d.SourceServerPort = d.TargetServerPort = ImapPort;
            d.SourceServerPortType = d.TargetServerPortType = "False";
            d.Is360 = is360;
        }

        public Domain EwsDomain(string name, string sourceHost, string targetHost)
        {
            return MailboxDomain(name, d =>
            {
                d.MigrationType = MigrationType.EWS;
                d.SourceEWSurl = "https://" + sourceHost + "/EWS/Exchange.asmx";
                d.TargetEWSurl = "https://" + targetHost + "/EWS/Exchange.asmx";
            });
        }

        /// <summary>
        /// The targets default to null, which leaves the Office365 address and password unset. The
        /// result is re-read by FindMailbox so its MailboxId is filled in.
        /// </summary>
        public Mailbox AddMailbox(Domain domain, string address, string password, string target = null, string targetPassword = null)
        {
            var mailboxes = new MailboxBusinessLayer();
            mailboxes.AddMailbox(new Mailbox
            {
                DomainId = domain.DomainId, MailboxAddress = address, MailboxPassword = password, StateId = 1,
                Office365MailboxAddress = target, Office365MailboxPassword = targetPassword
            });
            return FindMailbox(address);
        }

        public static Mailbox FindMailbox(string address)
        {
            return new MailboxBusinessLayer().GetMailbox(new Mailbox { MailboxAddress = address });
        }

        /// <summary>A folder's progress row as the scheduler's pass leaves it; returns its RecordId.</summary>
        public static int Progress(Mailbox mailbox, string folder, int total, int transferred, int failed, params string[] failedUids)
        {
            // The RecordId is read before the stats calls. The first call writes the total; the
            // second writes the transferred and failed counts with 0.5. The mailbox totals are
            // then updated with the same 0.5 and transferred count.
            var scheduler = new SchedulerMailboxes();
            var id = scheduler.GetRecord(mailbox.MailboxId, folder).RecordId;
            scheduler.UpdateEmailsStats(mailbox.MailboxId, folder, total);
            scheduler.UpdateEmailsStats(mailbox.MailboxId, folder, transferred, 0.5, false, failed);
            scheduler.AddFailedUid(mailbox.MailboxId, folder, failedUids.ToList());
            scheduler.UpdateMailboxStats(new scheduler::Migrator_Scheduler.Models.Mailbox { DomainId = mailbox.DomainId, MailboxId = mailbox.MailboxId }, 0.5, transferred);
            return id;
        }

        /// <summary>Appends a message to the dovecot user's INBOX; returns its UID.</summary>
        public string ImapMessage(string user, string password, string subject)
        {
            var client = Imap(user, password);
            int size;
            client.StoreMessage(new MailMessage("sender@example.test", user, subject, "Body"), out size, "", false, "INBOX");
            // IMAP gives each new message a higher UID than any before it in the folder, so the
            // highest UID in INBOX is the message just appended.
            var uid = client.Search(S22.Imap.SearchCondition.All(), "INBOX").Max();
            client.Logout();
            return uid.ToString();
        }

        public string[] ImapSubjects(string user, string password)
        {
            var client = Imap(user, password);
            // Fetches headers only, so only subjects are read and the messages are not marked
            // seen; the order is that of the UIDs the search returns.
            var subjects = client.GetMessages(client.Search(S22.Imap.SearchCondition.All(), "INBOX"), S22.Imap.FetchOptions.HeadersOnly).Select(m => m.Subject).ToArray();
            client.Logout();
            return subjects;
        }

        /// <summary>A message in the Exchange mailbox's Inbox that the scheduler marked failed; returns its id.</summary>
        public static string FailedExchangeMessage(ExchangeService service, string subject)
        {
            var mime = "From: sender@example.test\r\nSubject: " + subject + "\r\nDate: Mon, 2 Mar 2026 10:00:00 +0000\r\n\r\nBody";
            var message = new EmailMessage(service) { MimeContent = new MimeContent("UTF-8", Encoding.UTF8.GetBytes(mime)) };
            message.Save(new FolderId(WellKnownFolderName.Inbox));
            // The scheduler's EWS helper marks the saved message with the Failed status.
            new Migrator3.Helpers.EWS().SetEmailStatus(service, new[] { message.Id }, (int)EmailStatus.Failed);
            return message.Id.UniqueId;
        }

        /// <summary>The SMTP settings pointing at the sink, set as the configuration page sets them.</summary>
        public void SmtpSettings(string useSsl = "False")
        {
            // Each value is paired with the name of its setting, the form in which the
            // configuration page posts it.
            new ConfigurationBusinessLayer().AddSmtpConfig(new SMTPSettings
            {
                SMTPserver = "127.0.0.1", SMTPserverName = "SMTPserver", SMTPport = SmtpPort.ToString(), SMTPportName = "SMTPport",
                UseSSL = useSsl, UseSSLName = "UseSSL", EmailAddress = "migrator@example.test", EmailAddressName = "EmailAddress",
                EmailPassword = "secret", EmailPasswordName = "EmailPassword"
            });
        }

        /// <summary>Every message the SMTP sink received for the address, joined.</summary>
        public string MailTo(string address)
        {
            var dir = Path.Combine(RunDir, "servers", "smtp", "new");
            return string.Join("\n", Directory.GetFiles(dir).Select(File.ReadAllText).Where(m => m.Contains("To: " + address)));
        }
    }
}
