/*
 * MVC action filter that sends the request to the login page unless the session holds UserName,
 * UserId and RoleId.
 */
using System.Web;
using System.Web.Mvc;

namespace Migrator3.Common
{
    public class ValidateSession : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            HttpContext ctx = HttpContext.Current;
            // If any one of the three is missing, the user is redirected. The values are checked
            // only for presence.
            if (HttpContext.Current.Session["UserName"] == null || HttpContext.Current.Session["UserId"] == null || HttpContext.Current.Session["RoleId"] == null)
            {
                // Setting Result stops the action from running, and returning early skips the base
                // call.
                filterContext.Result = new RedirectResult("~/Home/Login");
                return;
            }
            base.OnActionExecuting(filterContext);
        }
    }
}
