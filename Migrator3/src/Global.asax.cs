/*
 * At start, adds a global HandleErrorAttribute, then maps {controller}/{action}/{id} with
 * Home/Index as defaults, after excluding .axd requests so that route never takes them.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace Migrator3
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalFilters.Filters.Add(new HandleErrorAttribute());
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
