/*
 * Wraps the audit-log data-access class: each instance creates its own DALAuditLogs and forwards
 * listing, counting and inserting to it. Filter strings for a listing are packed into an AuditLogs
 * object that serves as a query template rather than a record to save. Two methods build fixed
 * SelectListItem lists for MVC dropdowns. Nothing in this class stores or reads those lists.
 */
using System.Collections.Generic;
using Migrator3.DataAccessLayer;
using Migrator3.Models;
using System.Web.Mvc;

namespace Migrator3.BusinessLayer
{
    public class AuditLogsBusinessLayer
    {
        /// <summary>
        /// Created once in the constructor and never replaced, so every call on one instance uses
        /// the same data-access object.
        /// </summary>
        private readonly DALAuditLogs _dal;

        public AuditLogsBusinessLayer()
        {
            _dal = new DALAuditLogs();
        }

        public IEnumerable<AuditLogs> ListAuditLogs(string actionBy, string actionOn, string actionType, int pageSize, int currentPage)
        {

            // Only the three filter fields are set. The object carries the criteria to the data
            // layer, and paging is passed separately.
            AuditLogs auditLogs = new AuditLogs
            {
                ActionBy = actionBy,
                ActionOn = actionOn,
                ActionType = actionType
            };

            return _dal.ListAuditLogs(auditLogs, pageSize, currentPage);
        }

        /// <summary>
        /// Text is what the dropdown shows. Value is the lowercase string posted back when that
        /// option is chosen.
        /// </summary>
        public List<SelectListItem> GetActionType()
        {
            var _dropdownList = new List<SelectListItem>()
                {
                    new SelectListItem()
                        {
                            Text = "Domain",
                            Value = "domain"
                        },
                    new SelectListItem()
                        {
                            Text = "Mailbox",
                            Value = "mailbox"
                        }
                };
            return _dropdownList;
        }

        /// <summary>
        /// Unlike GetActionType, each Value here equals its Text character for character.
        /// </summary>
        public List<SelectListItem> GetActionName()
        {
            var _dropdownList = new List<SelectListItem>()
                {
                    new SelectListItem()
                        {
                            Text = "Domain Added",
                            Value ="Domain Added"
                        },
                    new SelectListItem()
                        {
                            Text = "Domain Deleted",
                            Value = "Domain Deleted"
                        },
                    new SelectListItem()
                        {
                            Text = "Domain Updated",
                            Value = "Domain Updated"
                        },
                    new SelectListItem()
                        {
                            Text = "Mailbox Added",
                            Value = "Mailbox Added"
                        },
                    new SelectListItem()
                        {
                            Text = "Mailbox Deleted\t",
                            Value = "Mailbox Deleted\t"
                        },
                    new SelectListItem()
                        {
                            Text = "Mailbox Verified",
                            Value = "Mailbox Verified"
                        }
                };
            return _dropdownList;
        }

        public int CountAuditLogs(string actiontype, int pageSize, int currentPage, string domainName)


        {
            // The paging arguments are forwarded unchanged along with the type and domain filters.
            // The count comes entirely from the data layer.
            return _dal.CountAuditLogs(actiontype, pageSize, currentPage, domainName);
        }
        public bool AddAuditLogs(AuditLogs auditLog)
        {
            // Returns whatever flag the data layer reports. The record is not checked here.
            return _dal.AddAuditlogs(auditLog);
        }

    }




}
