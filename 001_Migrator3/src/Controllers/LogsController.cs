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
    [ValidatePermissions]
    public class LogsController : ControllerBase
    {

        #region AUDIT LOGS

        [HttpGet]
        public ActionResult ViewAuditlogs(int? page, int? pageSize = null)
        {

            #region Init dropdown lists
            // Admin List
            var adminlist = new List<SelectListItem>();
            if (Convert.ToInt32(Session["RoleId"]) == 2)//2 is for Normal Admin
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

            ViewBag.AdminList = adminlist.GroupBy(x => x.Text).Select(x => x.First()).ToList();
            ViewBag.Actiontype = actionType.GroupBy(x => x.Text).Select(x => x.First()).ToList();
            ViewBag.Action = action.GroupBy(x => x.Text).Select(x => x.First()).ToList();

            #region PageSize
            var size = 0;
            size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;
            #endregion

            #region Pagenum
            var currentPage =0;
            currentPage =(page != null) ? Convert.ToInt32(page) : 1;
            #endregion

            //Count logs in database
            var iRecords = _auditLogsBusinessLayer.Value.CountAuditLogs(null,999, currentPage,"undefined");
            // Record count
            ViewBag.totalRecords = iRecords;
            // paging variables
            ViewBag.totalPages = (int)Math.Ceiling((decimal.Divide(iRecords, size)));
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
            var size = 0;
            size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;
            var currentPage = 0;
            currentPage = Convert.ToInt32(page);

            if (Convert.ToInt32(Session["RoleId"]) == 1)//1 is for Super Admin
            {
                logs = _auditLogsBusinessLayer.Value.ListAuditLogs(null,null,null, size, currentPage).ToList().OrderByDescending(a => a.ActionDateTime);
            }
            else //2 is for Normal Admin
            {
                var user = new SystemUser();
                user = _userBusinessLayer.Value.GetUser(Convert.ToInt32(Session["UserId"]), null);
                logs = _auditLogsBusinessLayer.Value.ListAuditLogs(user.UserName.ToLower(),null,null, size, currentPage).ToList();
            }
            // Current Page
            ViewBag.curPage = currentPage;
            var rlt = Json(logs, JsonRequestBehavior.AllowGet);
            return rlt;
        }
        #endregion

        #region ERROR LOGS
        [HttpGet]
        public ActionResult ViewErrorlogs(int? page, int? pageSize = null)
        {
            #region PageSize
            var size = 0;
            size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;
            #endregion

            #region Pagenum
            var currentPage = 0;
            currentPage = (page != null) ? Convert.ToInt32(page) : 1;
            #endregion

            //Count logs in database
            var iRecords = _errorLogBusinessLayer.Value.CountErrorLogs(null, 999, currentPage,"undefined");
            // Record count
            ViewBag.totalRecords = iRecords;
            // paging variables
            ViewBag.totalPages = (int)Math.Ceiling((decimal.Divide(iRecords, size)));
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
            var size = 0;
            size = (pageSize != null) ? Convert.ToInt32(pageSize) : 10;

            // Current page
            var currentPage = 0;
            currentPage = page != null ? Convert.ToInt32(page) : 1;

            IEnumerable<ErrorLogs> data = _errorLogBusinessLayer.Value.ListErrorLogs(null, size, currentPage,domainName).ToList();
            ViewBag.curPage = currentPage;// set Current Page
            var rlt = Json(data, JsonRequestBehavior.AllowGet);
            return rlt;
        }
        #endregion

         public ActionResult ViewExceptionsLogs(int? page)
        {
            return View();
        }

        [HttpGet]
        public ActionResult LoadExceptionLogs(int page)
        {
            
            IEnumerable<Exceptionlog> data = _exceptionBusinessLayer.Value.ListException(page,10).ToList();
            var rlt = Json(data, JsonRequestBehavior.AllowGet);
            return rlt;
        }

        [HttpPost]
        public ActionResult ClearErrorLogs()
        {

            var result = _exceptionBusinessLayer.Value.DeleteErrorLogs();
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ClearAuditLogs()
        {
            var result = _exceptionBusinessLayer.Value.DeleteAuditLogs();
            return Json(result, JsonRequestBehavior.AllowGet);
        }
    }
}
