/*
 * Runs one scheduler pass for the single domain whose numeric id is the first command-line
 * argument. A license check runs first: the server's registry GUID goes to the licensing
 * component, and if the support-plan date has passed while IsRentalLicense equals 2, the run
 * writes an error log and stops without touching the domain. The domain must then exist in the
 * database, or the process throws. The mailbox work is placed between two SchedulerUpdate calls,
 * one before and one after MigrateMailboxes.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Policy;
using Microsoft.Exchange.WebServices.Data;
using Migrattion_Scheduler.Helper;
using Migrator3.BusinessLayer;
using Migrator_Scheduler.BusinessLayer;
using Migrator_Scheduler.DataAccessLayer;

namespace Migrator_Scheduler
{
    internal class Program
    {
        private static void Main(string[] args)
        {

            ErrorLogsBusinessLayer EL = new ErrorLogsBusinessLayer();

            DomainBusinessLayer domainBL = new DomainBusinessLayer();
            MailboxBusinessLayer mailboxBL = new MailboxBusinessLayer();

            if (args.Length == 0){
                throw new Exception("No Domain is assigned to scheduler (MailboxMigration)");
            }else{

                //License Token
                ServerHelper sh = new ServerHelper();
                string guid = sh.GetServerGuid();
                ElvoTra.Licensing ks = new ElvoTra.Licensing();
                ks.GetLicenseKey(guid);
                ks.CheckLicenseKey(guid);
                string suppDate = ks.SupportPlanDate;
                bool gg = sh.IsExpired(suppDate);
                DateTime dt;
                // Parses the same format as IsExpired, here only to print the date in the log
                // message; if parsing fails, dt stays DateTime.MinValue.
                DateTime.TryParseExact(ks.SupportPlanDate.Trim(), "ddd MMM dd HH:mm:ss yyyy", null, System.Globalization.DateTimeStyles.None, out dt);
                if (gg && (ks.IsRentalLicense == 2))
                {
                    EL.AddErrorLog("License Expired", "N/A", "N/A", "Your product license key has expired on " + dt.ToString("dd-MMM-yyyy") + ". Please contact sales@licensing-vendor.example to renew your license key.");
                    return;
                }

                // Throws FormatException for a non-numeric argument; only args[0] is read and any
                // further arguments are ignored.
                int domainId = Convert.ToInt32(args[0]);

                DALDomain dalDomain = new DALDomain();
                Domain domainn = dalDomain.GetDomain(domainId);
                if (domainn == null)
                {
                    throw new Exception("Incorrect Domain is assigned to scheduler (MailboxMigration)");
                }
                else
                {
                mailboxBL.DalvotiaBhaiSatisfaction(domainId);
            domainBL.SchedulerUpdate(domainId);
            mailboxBL.MigrateMailboxes(domainId);

            domainBL.SchedulerUpdate(domainId);

        }
                
            }
        }
    }
}
