/*
 * Guards MVC actions by sending the request to ~/Home/Login unless the session holds a user name,
 * user id and role id, and the stored permission for that role on the requested action reads
 * "True". The action's id is looked up from its controller and action names, and that id with the
 * session role id selects the permission record. Any exception during these lookups also redirects
 * to the login page.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Migrator3.Models;
using Migrator3.DataAccessLayer;

namespace Migrator3.Common
{
    public class ValidatePermissions : ActionFilterAttribute 
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            try
            {
                if (HttpContext.Current.Session["UserName"] != null && HttpContext.Current.Session["UserId"] != null && HttpContext.Current.Session["RoleId"] != null)
                {
                    HttpContext ctx = HttpContext.Current;
                    DALControllerActions dcaDAL = new DALControllerActions();
                    DALPermissions dpDAL = new DALPermissions();
                    Permissions permission = new Permissions();
                    ControllerAction action = new ControllerAction();
                    action.ActionName = filterContext.ActionDescriptor.ActionName;
                    action.ControllerName = filterContext.ActionDescriptor.ControllerDescriptor.ControllerName;
                    // The lookup returns a new object carrying the ActionId, which the permission
                    // query below needs.
                    action = dcaDAL.ControllerAction_Get(action);
                    permission.ActionId = action.ActionId;
                    permission.RoleId = Convert.ToInt32(HttpContext.Current.Session["RoleId"]);
                    permission = dpDAL.Permissions_Get(permission);

                    // The check is an exact string match, so a null value, "true" or "False" all
                    // deny access.
                    if (permission.Permission != "True")
                    {
                        filterContext.Result = new RedirectResult("~/Home/Login");
                    }

                }
                else
                {
                    filterContext.Result = new RedirectResult("~/Home/Login");
                }

            }
            catch (Exception)
            {
                // Setting Result stops the action from running, the same as the two denial
                // branches above.
                filterContext.Result = new RedirectResult("~/Home/Login");
            }


        }


    }
}
