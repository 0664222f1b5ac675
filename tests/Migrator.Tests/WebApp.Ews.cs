extern alias scheduler;
using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Mailbox = Migrator3.Models.Mailbox;

namespace Migrator.Tests
{
    public partial class WebApp
    {
        /// <summary>A mailbox on a host of the Exchange stand-in, and a service logged in to it.</summary>
        public ExchangeService ExchangeMailbox(string host, string address, string password)
        {
            var dir = Path.Combine(RunDir, "exchange", host, address);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ".password"), password);
            return new ExchangeService { Url = new Uri("https://" + host + "/EWS/Exchange.asmx"), Credentials = new WebCredentials(address, password) };
        }

        /// <summary>
        /// An EWS domain from src.test to dst.test as the web app saves it, with the mailbox ann@name
        /// (source password "src-pw"), its target ann@name on dst.test given by password ("dst-pw") and its notice sent.
        /// Without is360 the target is an Exchange server on which the mailbox is still to be created.
        /// Returns a service logged in to the source mailbox.
        /// </summary>
        public ExchangeService EwsDomain(string name, int sizeLimit, out int id, bool is360 = true)
        {
            var domain = new Domain
            {
                DomainName = name, MigrationType = MigrationType.EWS, Is360 = is360, ConcurrentMailboxSize = sizeLimit,
                SourceEWSurl = "https://src.test/EWS/Exchange.asmx", TargetEWSurl = "https://dst.test/EWS/Exchange.asmx"
            };
            var domains = new DomainBusinessLayer();
            domains.AddUpdate(domain);
            domain.DomainId = domains.GetDomainIdByServerNames(name);
            domains.AddUpdate(domain);
            new MailboxBusinessLayer().AddMailbox(new Mailbox
            {
                DomainId = domain.DomainId, MailboxAddress = "ann@" + name, MailboxPassword = "src-pw",
                Office365MailboxAddress = "ann@" + name, Office365MailboxPassword = "dst-pw", TargetMailbox = is360.ToString(), SendNotification = "True"
            });
            id = domain.DomainId;
            if (is360) ExchangeMailbox("dst.test", "ann@" + name, "dst-pw");
            return ExchangeMailbox("src.test", "ann@" + name, "src-pw");
        }

        /// <summary>One scheduler pass for the domain, in Program.Main's order behind the licence check.</summary>
        public static void SchedulerPass(int domainId)
        {
            var mailboxes = new scheduler::Migrator_Scheduler.BusinessLayer.MailboxBusinessLayer();
            var domains = new scheduler::Migrator_Scheduler.BusinessLayer.DomainBusinessLayer();
            mailboxes.DalvotiaBhaiSatisfaction(domainId);
            domains.SchedulerUpdate(domainId);
            mailboxes.MigrateMailboxes(domainId);
            domains.SchedulerUpdate(domainId);
        }

        public static Folder Folder(ExchangeService mailbox, string name, FolderId parent)
        {
            var folder = new Folder(mailbox) { DisplayName = name };
            folder.Save(parent);
            return folder;
        }

        /// <summary>A message received on the given day of January 2024 with a body of size bytes.</summary>
        public static void Mail(ExchangeService mailbox, FolderId folder, string subject, int day, int size = 100)
        {
            var mime = "From: bob@example.test\r\nSubject: " + subject + "\r\nDate: " + new DateTime(2024, 1, day).ToString("r") + "\r\n\r\n" + new string('x', size);
            new EmailMessage(mailbox) { MimeContent = new MimeContent("UTF-8", Encoding.UTF8.GetBytes(mime)) }.Save(folder);
        }
    }
}
