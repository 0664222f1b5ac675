/*
 * Manages admin users: it creates super admins and domain admins, lists them, deletes them and
 * changes passwords. Every action first passes the ValidatePermissions check, so only sessions
 * whose role is granted that action reach it. Each successful add, delete or update writes an
 * audit entry through CreateLogs, with the session user as the actor. ViewUser computes only
 * totals and paging values, and LoadUsers returns the user rows as JSON.
 */
using Migrator3.BusinessLayer;
using Migrator3.Common;
using Migrator3.Controllers;
using Migrator3.DataAccessLayer;
using Migrator3.Models;
using System;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Migrator3.Controllers
{
    [ValidatePermissions]
    public class UserController : ControllerBase
    {
        [HttpGet]
        public ActionResult AddUser()
        {
            // Error holds the string "false" when there is nothing to show; otherwise it holds a
            // looked-up message text.
            ViewBag.Error = "false";
            ViewBag.DomainList = _userBusinessLayer.Value.DomainsSelectListItem();
            return View();
        }

        [HttpPost]
        public ActionResult AddUser(SystemUser user,FormCollection form)
        {
            ViewBag.Error = "false";
            // The domain list is rebuilt on every post because each return path renders the same
            // view, and that view needs the list again.
            ViewBag.DomainList = _userBusinessLayer.Value.DomainsSelectListItem();

            if (ModelState.IsValid)
            {
                // A name containing "@" skips this whole branch and reaches the final View() with
                // no error message set.
                if(!user.UserName.Contains("@"))
                {
                    // Looking up by name with id 0 tells whether the name is taken; a non-null
                    // result rejects the new user.
                    if (_userBusinessLayer.Value.GetUser(0,user.UserName) != null)
                    {
                        ViewBag.Error = GetErrorMsg("User-AlreadyExist");
                        return View();
                    }
                    // Only the DomainAdmin role is kept as posted; any other role goes to the else
                    // branch and is stored as SuperAdmin.
                    if(user.RoleId == (int)UserRoleType.DomainAdmin)
                    {
                        // The domain id comes from the raw form rather than the bound model, and
                        // it is required only for domain admins.
                        if (string.IsNullOrEmpty(Request.Form["DomainId"]))
                        {
                            ViewBag.Error = GetErrorMsg("User-DomainRequired");
                            return View();
                        }
                        else
                        {
                            int domainId = Convert.ToInt32(Request.Form["DomainId"]);
                            // If the add fails, the view is returned without an error message.
                            if (!_userBusinessLayer.Value.AddUser(user.UserName, user.UserPassword, user.RoleId))
                            {
                                return View();
                            }
                            // The user is read back by name to get the UserId assigned when it was
                            // stored, because both domain links below need that id.
                            user = _userBusinessLayer.Value.GetUser(0, user.UserName);
                            _userBusinessLayer.Value.AddAdminToDomain(domainId, user.UserId);
                           _domainPermissionBusinessLayer.Value.DomainPermission_Add(domainId, user.UserId,"True");

                            AuditLogs logs = CreateLogs("Add Domain Admin", Session["UserName"].ToString(), user.UserName, "The user :" + user.UserName + " is added for domain :" + user.DomainName + ".");
                           _auditLogsBusinessLayer.Value.AddAuditLogs(logs);
                            return RedirectToAction("ViewUser", "User", new { Success = "Add" });

                        }
                    }
                    else
                    {
                        // The fixed SuperAdmin role is passed here whatever user.RoleId holds; a
                        // failed add falls through to the final View().
                        if (_userBusinessLayer.Value.AddUser(user.UserName, user.UserPassword, (int)UserRoleType.SuperAdmin))
                        {
                            AuditLogs logs = CreateLogs("Add Super Admin", Session["UserName"].ToString(), user.UserName, "The user :" + user.UserName + " is added.");
                           _auditLogsBusinessLayer.Value.AddAuditLogs(logs);
                            return RedirectToAction("ViewUser", "User", new { Success = "Add" });
                        }


                    }
                }
            }
            return View();
        }


        public ActionResult ViewUser(string search,string selectedRole, string success,int? page,int? pageSize)
        {
            // Only the "Add" code maps to a message; any other value leaves success as "False".
            if (!string.IsNullOrEmpty(success))
            {
                ViewBag.success = "False";
                switch (success)
                {
                    case "Add":
                        ViewBag.success = GetSuccessMsg("User-Added");
                        break;
                }
                
            }
            else
            {
                ViewBag.success = "False";
            }
            if(string.IsNullOrEmpty(selectedRole))
            {
                ViewBag.role = "0";
            }
            else
            {
                ViewBag.role = selectedRole;
            }
            ViewBag.search = search;
            if (!pageSize.HasValue)
                pageSize = 10;

            // An empty role filter becomes 0, the same value the view receives in ViewBag.role.
            int RoleId = string.IsNullOrEmpty(selectedRole)?0:Convert.ToInt32(selectedRole);

            int totalRecords = _userBusinessLayer.Value.CountSystemUsers(search,RoleId,1,999);
            ViewBag.totalRecords = totalRecords;
            // decimal.Divide keeps the fraction so Ceiling rounds up: 25 records with pageSize 10
            // gives 2.5, so 3 pages, while 0 records gives 0 pages. A pageSize of 0 throws
            // DivideByZeroException.
            ViewBag.totalPages = (int)Math.Ceiling(decimal.Divide(totalRecords, Convert.ToInt32(pageSize)));
            ViewBag.curPage = 1;
            ViewBag.pageSize = Convert.ToInt32(pageSize);
            return View();
        }

        [HttpGet]
        public JsonResult LoadUsers(string search,int roleId,int page,int pagesize)
        {
            // The session user's own record is removed after the page is fetched, so a page that
            // contains it returns one row fewer than pagesize.
            var records =_userBusinessLayer.Value.ListSystemUsers(search, roleId,  page, pagesize).Where(u => u.UserId != Convert.ToInt32(Session["Userid"]));

            // AllowGet is required because this is a GET action, and Json refuses GET requests
            // without it.
            return Json(records, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public bool DeleteUser(string id,string sroleid)
        {
            // A null id returns false without touching storage, but a non-numeric id or sroleid
            // makes Convert throw before the try block is entered.
            if (id == null)
            {
                return false;
            }
            int UserId = Convert.ToInt32(id);
            int roleId = Convert.ToInt32(sroleid);
            try
            {
                SystemUser user = _userBusinessLayer.Value.GetUser(Convert.ToInt32(id),null);
                // The posted sroleid, not the stored user's role, chooses which branch runs.
                if (roleId == (int)UserRoleType.SuperAdmin)
                {
                   // In this branch the audit entry is written before the delete; in the
                   // domain-admin branch it is written after.
                   _auditLogsBusinessLayer.Value.AddAuditLogs(CreateLogs("Delete Super Admin", Session["UserName"].ToString(), user.UserName, "The user :" + user.UserName + " is deleted."));
                   _userBusinessLayer.Value.DeleteUser(Convert.ToInt32(id));
                    return true;
                }
                else
                {
                    // The domain is loaded whole to be saved: its entry in the admin's list lacks its passwords and most settings.
                    Domain dm = _domainBusinessLayer.Value.GetDomain(_domainBusinessLayer.Value.GetDomainbyAdmin(UserId).DomainId);
                    // Clearing AdminId and saving the domain detaches it from the admin before the
                    // user is deleted. If GetDomainbyAdmin yields null, reading DomainId throws
                    // and the catch returns false.
                    dm.AdminId = 0;
                    _domainBusinessLayer.Value.AddUpdate(dm);
                    _userBusinessLayer.Value.DeleteUser(UserId);
                    AuditLogs logs = CreateLogs("Delete Domain Admin", Session["UserName"].ToString(), user.UserName, "The user :" + user.UserName + " is deleted.");
                    _auditLogsBusinessLayer.Value.AddAuditLogs(logs);
                    return true;
                }

            }
            catch(Exception)
            {
                // Any exception from the lookup, update, delete or logging becomes false, so the
                // caller cannot tell which step failed or whether earlier steps already ran.
                return false;
            }



        }


        [HttpPost]
        public ActionResult EditUser1(SystemUser user,string psize,string pageposition)
        {
            try
            {
                ViewBag.success = "False";
                // The stored user is found by the posted name and only its password changes; an
                // unknown name leaves u null, so the next line throws and the Error JSON is
                // returned.
                SystemUser u=_userBusinessLayer.Value.GetUser(0,user.UserName);
                u.UserPassword = user.UserPassword;
                _userBusinessLayer.Value.UpdateUser(u.UserId, user.UserName, user.UserPassword);

                AuditLogs logs = CreateLogs("Update Admin", Session["UserName"].ToString(), user.UserName, "The user :" + user.UserName + " is updated.");
                _auditLogsBusinessLayer.Value.AddAuditLogs(logs);

                // A JSON object is returned instead of a view, and the caller reads Success or
                // Error from it.
                return Json(new { Success = true}, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                return Json(new { Error = true }, JsonRequestBehavior.AllowGet);
            }
        }

        #region common
        private string GetErrorMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetErrorMessage(key);
        }

        private string GetSuccessMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetSuccessMessage(key);
        }

        /// <summary>
        /// Every entry is stamped with ActionType "User" and the server's local time from
        /// DateTime.Now.
        /// </summary>
        private AuditLogs CreateLogs(string actionName,string personName, string actionOn, string actionDescription)
        {
            AuditLogs logs = new AuditLogs();
            logs.Action = actionName;
            logs.ActionBy = personName;
            logs.ActionOn = actionOn;
            logs.ActionDescription = actionDescription;
            logs.ActionType = "User";
            logs.ActionDateTime = DateTime.Now;

            return logs;
        }
        #endregion

    }
}
