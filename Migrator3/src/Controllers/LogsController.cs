/*
 * Serves the audit, error and exception log screens: each View action fills ViewBag with paging
 * figures and select lists and renders a page, while the matching Load action returns one page of
 * records as JSON. Paging follows one rule throughout: a missing page size becomes 10 and a
 * missing page becomes 1. Role, user name and user id come from Session, and all data goes through
 * the lazily created business layers reached via .Value. The two Clear actions accept only POST
 * and return the delete result as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Migrator3.Common;
using Migrator3.Models;
using Newtonsoft.Json;

namespace Migrator3.Controllers
{
    /// <summary>
    /// Applied at class level, so the filter runs before every action here, including the JSON and
    /// delete actions.
    /// </summary>
    [ValidatePermissions]
    public class LogsController : ControllerBase
    {

        #region AUDIT LOGS

        /// <summary>
        /// Renders the audit page shell: the count and select lists are built here, while the rows
        /// themselves come from LoadLogs.
        /// </summary>
        [HttpGet]
        public ActionResult ViewAuditlogs(int? page, int? pageSize = null)
        {

            #region Init dropdown lists
            // Admin List
            var adminlist = new List<SelectListItem>();
            // Only a domain admin gets an entry, their own name, with the value lowercased to
            // match the lowercased user name LoadLogs filters by.
            if (Convert.ToInt32(Session["RoleId"]) == (int)UserRoleType.DomainAdmin)
            {
                adminlist.Add(new SelectListItem
                {
                    Text = Session["UserName"].ToString(),
                    Value = Session["UserName"].ToString().ToLower()
                });
            }
            // Action Type List
            var actionType = _auditLogsBusinessLayer.Value.GetActionType();
            // Action List
            var action = _auditLogsBusinessLayer.Value.GetActionName();
            #endregion

            // GroupBy on Text keeps the first item for each display text, so entries that share a
            // label but differ in value collapse to one.
            ViewBag.AdminList = adminlist.GroupBy(x => x.Text).Select(x => x.First()).ToList();
            ViewBag.Actiontype = actionType.GroupBy(x => x.Text).Select(x => x.First()).ToList();
            ViewBag.Action = action.GroupBy(x => x.Text).Select(x => x.First()).ToList();

            #region PageSize
            // The size only feeds totalPages, which uses decimal division before rounding up: 25
            // records at size 10 give Ceiling(2.5) = 3 pages, and 0 records give 0.
            var size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;
            #endregion

            #region Pagenum
            var currentPage = (page != null) ? Convert.ToInt32(page) : 1;
            #endregion

            //Count logs in database
            var recordCount = _auditLogsBusinessLayer.Value.CountAuditLogs(null,999, currentPage,"undefined");
            // Record count
            ViewBag.totalRecords = recordCount;
            // paging variables
            ViewBag.totalPages = (int)Math.Ceiling((decimal.Divide(recordCount, size)));
            // Domain List
            ViewBag.DomainList = _userBusinessLayer.Value.DomainsSelectListItem();
            // Current Page
            ViewBag.curPage = currentPage;
            // View page
            return View("ViewAuditlogs");
        }

        /// <param name="page">Current page</param>
        public ActionResult LoadLogs(int page, int? pageSize = null)
        {
            IEnumerable<AuditLogs> logs = null;

            // variables for pagination
            var size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;

            // A super admin sees everyone's entries; any other role sees only entries under their
            // own lowercased user name.
            if (Convert.ToInt32(Session["RoleId"]) == (int)UserRoleType.SuperAdmin)
            {
                // The descending sort by ActionDateTime runs after the page is fetched, so it
                // orders only the rows within that page.
                logs = _auditLogsBusinessLayer.Value.ListAuditLogs(null,null,null, size, page).ToList().OrderByDescending(a => a.ActionDateTime);
            }
            else
            {
                // Reloads the user from the Session user id rather than using the session name.
                var user = _userBusinessLayer.Value.GetUser(Convert.ToInt32(Session["UserId"]), null);
                logs = _auditLogsBusinessLayer.Value.ListAuditLogs(user.UserName.ToLower(),null,null, size, page).ToList();
            }
            // Current Page
            ViewBag.curPage = page;
            return Json(logs, JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region ERROR LOGS
        [HttpGet]
        public ActionResult ViewErrorlogs(int? page, int? pageSize = null)
        {
            #region PageSize
            // Same defaults and page arithmetic as the audit page.
            var size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;
            #endregion

            #region Pagenum
            var currentPage = (page != null) ? Convert.ToInt32(page) : 1;
            #endregion

            //Count logs in database
            var recordCount = _errorLogBusinessLayer.Value.CountErrorLogs(null, 999, currentPage,"undefined");
            // Record count
            ViewBag.totalRecords = recordCount;
            // paging variables
            ViewBag.totalPages = (int)Math.Ceiling((decimal.Divide(recordCount, size)));
            // Domain List
            ViewBag.DomainList = _userBusinessLayer.Value.DomainsSelectListItem();
            // Current Page
            ViewBag.curPage = currentPage;
            // View page
            return View();
        }

        [HttpGet]
        public ActionResult LoadErrorLogs(int? page, string domainName="", int? pageSize = null)
        {
            // number of objects to be returned for pagination
            var size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;

            // Current page
            var currentPage = page != null ? Convert.ToInt32(page) : 1;

            // domainName defaults to an empty string and is passed straight to the business layer
            // with the page size and number.
            IEnumerable<ErrorLogs> data = _errorLogBusinessLayer.Value.ListErrorLogs(null, size, currentPage,domainName).ToList();
            ViewBag.curPage = currentPage;// set Current Page
            return Json(data, JsonRequestBehavior.AllowGet);
        }
        #endregion

         public ActionResult ViewExceptionsLogs(int? page)
        {
            return View();
        }

        [HttpGet]
        public ActionResult LoadExceptionLogs(int page)
        {
            
            // The page size is fixed at 10 here, with no caller override.
            IEnumerable<Exceptionlog> data = _exceptionBusinessLayer.Value.ListException(page,10).ToList();
            return Json(data, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ClearErrorLogs()
        {

            // Error logs are cleared through the exception business layer, not the error log
            // layer.
            var result = _exceptionBusinessLayer.Value.DeleteErrorLogs();
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ClearAuditLogs()
        {
            // The result is serialized as returned, so the client receives whatever
            // DeleteAuditLogs reports.
            var result = _exceptionBusinessLayer.Value.DeleteAuditLogs();
            return Json(result, JsonRequestBehavior.AllowGet);
        }
    }
}
