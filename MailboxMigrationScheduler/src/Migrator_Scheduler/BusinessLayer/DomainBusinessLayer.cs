/*
 * Derives a domain's overall state from the states of its mailboxes and stores it, and records
 * domain-level audit entries. SchedulerUpdate reads the domain through DALDomain and lists its
 * mailboxes through a fresh DALMailbox. It then counts the mailbox states and hands the fetched
 * domain back to UpdateState with the chosen state. One DALDomain is held for the object's
 * lifetime, while the mailbox and audit-log data access objects are created on each call.
 */
using System.Collections.Generic;
using System.Linq;
using Migrator_Scheduler.DataAccessLayer;
using Migrator_Scheduler.Models;
using System;
namespace Migrator_Scheduler.BusinessLayer
{
    class DomainBusinessLayer
    {
        /// <summary>
        /// Created once in the constructor and shared by GetDomain, UpdateState and ListDomains.
        /// </summary>
        private DALDomain _dal;

        public DomainBusinessLayer()
        {
            _dal = new DALDomain();
        }

        /// <summary>
        /// Derives the domain state from its mailboxes. No mailboxes gives 5, all in state 1 gives
        /// 6, all in state 3 gives 8, and any mix gives 7.
        /// </summary>
        public void SchedulerUpdate(int domainId)
        {
            var domain = GetDomain(domainId);
            var obj = new MailboxBusinessLayer();

            var mailboxes = ListMailboxes(domain);
            // ToList fixes the sequence once, so the empty check, the loop and the final Count
            // comparisons all see the same mailboxes.
            var mailboxesToProcess = mailboxes.ToList();
            if (mailboxesToProcess.Count == 0)
            {
                // DALDomain.UpdateState rewrites every listed column from this object, so passing
                // the domain just fetched keeps its other stored values unchanged.
                UpdateState(domain, 5);
                return;
            }

            var newCount = 0;
            var verifiedCount = 0;
            var migratedCount = 0;

            // Other states are not counted, so they can only lead to the mixed state 7.
            foreach (var mailbox in mailboxesToProcess)
            {
                switch (mailbox.StateId)
                {
                    case 1:
                        newCount++;
                        break;
                    case 2:
                        verifiedCount++;
                        break;
                    case 3:
                        migratedCount++;
                        break;

                }
            }

            // Example: four mailboxes in states 1, 1, 3, 3 give newCount 2 and migratedCount 2;
            // neither equals 4, so the domain gets 7.
            if (newCount == mailboxesToProcess.Count)
            {
                UpdateState(domain, 6);
            }
            else if (migratedCount == mailboxesToProcess.Count)
            {
                UpdateState(domain, 8);
            }
            else
            {
                UpdateState(domain, 7);
            }
        }

        private IEnumerable<Domain> ListDomains(int notstateid)
        {
            return _dal.ListDomain(notstateid);
        }

        private IEnumerable<Mailbox> ListMailboxes(Domain domain)
        {
            var dal = new DALMailbox();
            return dal.ListMailbox(domain);
        }

        private void UpdateState(Domain domain, int stateId)
        {
            _dal.UpdateState(domain, stateId);
        }

        private Domain GetDomain(int DomainId)
        {
            return _dal.GetDomain(DomainId);
        }

        /// <summary>
        /// Failures while writing the audit log are swallowed, so logging never interrupts the
        /// caller.
        /// </summary>
        public void AddAuditlog(string actionName, string personName, string actionOn, string actionDescription)
        {
            try
            {
                var auditLogs = new AuditLogs();
                auditLogs.Action = actionName;
                auditLogs.ActionBy = personName;
                auditLogs.ActionOn = actionOn;
                auditLogs.ActionDescription = actionDescription;
                // Tags the entry as a domain action; MailboxBusinessLayer writes the same entry
                // shape with "Mailbox" here.
                auditLogs.ActionType = "Domain";
                auditLogs.ActionDateTime = DateTime.Now;
                var dalAuditLog = new DALAuditLogs();
                dalAuditLog.AddAuditlogs(auditLogs);
            }
            catch
            {
            }
        }
    }
}
