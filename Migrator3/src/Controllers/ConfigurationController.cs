/*
 * Lets a user view and save three groups of settings: the SMTP server, the notification and
 * token-expiry email addresses, and the Google contact, calendar and task credentials. Each GET
 * action loads the stored record for the requested section and passes it both as the view model
 * and as ViewBag.MyList. Each POST action reloads a fixed record (1 for SMTP, 2 for email, 3 for
 * Google), copies its name fields onto the posted model, and hands that model to the configuration
 * business layer. Form posts redirect home on success, while the three Google actions answer with
 * JSON.
 */
using System;
using System.Web.Mvc;
using Migrator3.Common;
using Migrator3.Models;

namespace Migrator3.Controllers
{
    [ValidatePermissions]
    public class ConfigurationController : ControllerBase
    {
        [HttpGet]
        public ActionResult AddSMTPSettings(int SectionId, string SectionName)
        {
            // The same object becomes both the model and ViewBag.MyList, so the view can read it
            // either way.
            var data = _configurationBusinessLayer.Value.GetSMTPConfig(SectionId);
            ViewBag.MyList = data;
            ViewBag.Header = SectionName;
            // The POST action does not receive SectionName, so it is kept in Session for the error
            // path to restore the header; if the session has expired, that header is null.
            Session["SectionNameSMTP"] = SectionName;
            ViewBag.help = GetSuccessMsg("SMTP-Help");
            return View(data);
        }

        [HttpPost]
        public ActionResult AddSMTPSettings(SMTPSettings s)
        {
            if (ModelState.IsValid)
            {
                // The record id is fixed at 1 here, whatever SectionId the GET request used.
                var id = 1;
                var data = _configurationBusinessLayer.Value.GetSMTPConfig(id);
                // These name fields are overwritten from the stored record, so any values the form
                // sent for them are ignored before AddSmtpConfig runs.
                s.SMTPserverName = data.SMTPserverName;
                s.SMTPportName = data.SMTPportName;
                s.UseSSLName = data.UseSSLName;
                s.EmailAddressName = data.EmailAddressName;
                s.EmailPasswordName = data.EmailPasswordName;
                var result = _configurationBusinessLayer.Value.AddSmtpConfig(s);
                if (result == true)
                {
                    ViewData["Success"] = true;
                    // The success flag reaches Home/Index as the route value success=true.
                    return RedirectToAction("Index", "Home", new { success = true });
                }
                else
                {
                    ViewBag.MyList = data;
                    ViewBag.Header = Session["SectionNameSMTP"];
                    ViewBag.help = GetSuccessMsg("SMTP-Help");
                    ViewData["Error"] = true;
                    // On failure the view is rendered from the stored record again, with
                    // ViewData["Error"] set for the view to show.
                    return View(data);

                }
            }
            // When validation fails, the view gets no model and none of the ViewBag values set
            // above.
            return View();

        }

        [HttpGet]
        public ActionResult AddNotificationEmail(int SectionId, string SectionName)
        {
            var data = _configurationBusinessLayer.Value.GetEmailConfig(SectionId);
            ViewBag.MyList = data;
            ViewBag.Header = SectionName;
            Session["SectionNameNE"] = SectionName;
            return View(data);
        }

        [HttpPost]
        public ActionResult AddNotificationEmail(NotificationEmail e)
        {
            // Record 2 holds the email settings and is shared with AddExpireTokenEmail.
            var id = 2;
            if (ModelState.IsValid)
            {
                var data = _configurationBusinessLayer.Value.GetEmailConfig(id);
                // Only Name is copied here, while AddExpireTokenEmail copies only ExpireEmailName
                // from the same record.
                e.Name = data.Name;
          
                var result = _configurationBusinessLayer.Value.AddEmailConfig(e);
                if (result == true)
                {
                    ViewData["Success"] = true;
                    return RedirectToAction("Index", "Home", new { success = true });
                }
                else
                {
                    ViewBag.MyList = data;
                    ViewBag.help = GetSuccessMsg("Google-Help");
                    ViewBag.Header = Session["SectionNameNE"];
                    ViewBag.Error = true;
                    return View(data);
                }
            }
            return View();
        }

        [HttpPost]
        public ActionResult AddExpireTokenEmail(NotificationEmail e)
        {
            var id = 2;
            if (ModelState.IsValid)
            {
                var data = _configurationBusinessLayer.Value.GetEmailConfig(id);
                // This action saves the expiry address through AddExpiryEmailConfig, using the
                // same NotificationEmail model as AddNotificationEmail.
                e.ExpireEmailName = data.ExpireEmailName;

                var result = _configurationBusinessLayer.Value.AddExpiryEmailConfig(e);
                if (result == true)
                {
                    ViewData["Success"] = true;
                    return RedirectToAction("Index", "Home", new { success = true });
                }
                else
                {
                    ViewBag.MyList = data;
                    ViewBag.help = GetSuccessMsg("Google-Help");
                    ViewBag.Header = Session["SectionNameNE"];
                    ViewBag.Error = true;
                    return View(data);
                }
            }
            // Invalid input renders the AddNotificationEmail view, so the two email forms are
            // shown on the same page.
            return View("AddNotificationEmail");
        }

        [HttpGet]
        public ActionResult AddGoogleCredentials(int SectionId, string SectionName)
        {
            var data = _configurationBusinessLayer.Value.GetGoogleConfig(SectionId);
            ViewBag.MyList = data;
            // Each Google service gets its own help text, looked up by key through GetSuccessMsg.
            var helpContact = GetSuccessMsg("Google-Help");
            var helpCalendar = GetSuccessMsg("Google-Calendar-Help");
            var helpTasks = GetSuccessMsg("Google-Tasks-Help");
            ViewBag.helpContact = helpContact;
            ViewBag.helpCalendar = helpCalendar;
            ViewBag.helpTasks = helpTasks;
            ViewBag.Header = SectionName;
            return View(data);
        }

        [HttpPost]
        public JsonResult AddContactConfigurations(GoogleCredentials gc)
        {
            var id = 3;
            // The GoogleServices record reports the state of one service. ServiceId is 1 here, 2
            // in AddCalendarConfigurations and 3 in AddTasksConfigurations.
            var gservices = new GoogleServices();
            var data = _configurationBusinessLayer.Value.GetGoogleConfig(id);
            gc.GoogleClientIdName = data.GoogleClientIdName;
            gc.GoogleClientSecretName = data.GoogleClientSecretName;
            gc.BaseUriName = data.BaseUriName;
            gc.RedirectUriName = data.RedirectUriName;
            gc.AppName = data.AppName;
            // Each save sets ConfigState to "True" and ServiceOAuth to "False" for the service it
            // updates.
            gservices.ConfigState = "True";
            gservices.ServiceOAuth = "False";
            gservices.ServiceId = 1;
            var result = _configurationBusinessLayer.Value.AddGoogleConfig(gc);
            // Because && short-circuits, UpdateGoogleService runs only after AddGoogleConfig
            // returns true, so a failed save leaves the service state unchanged.
            var updateResult = result && _configurationBusinessLayer.Value.UpdateGoogleService(gservices);
            if (result == true && updateResult == true)
            {
                ViewData["Success"] = true;
                // The client reads only the Success flag from the JSON; the ViewBag and ViewData
                // values set around it do not reach a JSON response.
                return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                ViewBag.MyList = data;
                ViewBag.help = GetSuccessMsg("Google-Help");
                ViewBag.Error = true;
                return Json(new { Success = false }, JsonRequestBehavior.AllowGet);

            }
        }

        [HttpPost]
        public JsonResult AddCalendarConfigurations(GoogleCredentials g)
        {
            var id = 3;
            var gservices = new GoogleServices();
            var data = _configurationBusinessLayer.Value.GetGoogleConfig(id);
            // Only the calendar name fields are copied, so the contact and task fields of the
            // posted model are passed on as sent.
            g.GoogleCalendarClientIdName = data.GoogleCalendarClientIdName;
            g.GoogleCalendarClientSecretName = data.GoogleCalendarClientSecretName;
            g.GoogleCalendarRedirectUriName = data.GoogleCalendarRedirectUriName;
            gservices.ConfigState = "True";
            gservices.ServiceOAuth = "False";
            gservices.ServiceId = 2;
            var result = _configurationBusinessLayer.Value.AddGoogleCalendarConfig(g);
            var updateResult = result && _configurationBusinessLayer.Value.UpdateGoogleService(gservices);

            if (result == true && updateResult == true)
            {
                ViewData["Success"] = true;
                return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
            }

            else
            {
                ViewBag.MyList = data;
                ViewBag.help = GetSuccessMsg("Google-Help");
                ViewBag.Error = true;
                return Json(new { Success = false }, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public JsonResult AddTasksConfigurations(GoogleCredentials g)
        {
            var id = 3;
            var gservices = new GoogleServices();
            var data = _configurationBusinessLayer.Value.GetGoogleConfig(id);
            // Only the task name fields are copied, and the service update uses ServiceId 3.
            g.GoogleTaskClientIdName = data.GoogleTaskClientIdName;
            g.GoogleTaskClientSecretName = data.GoogleTaskClientSecretName;
            g.GoogleTaskRedirectUriName = data.GoogleTaskRedirectUriName;
            gservices.ConfigState = "True";
            gservices.ServiceOAuth = "False";
            gservices.ServiceId = 3;
            var result = _configurationBusinessLayer.Value.AddGoogleTaskConfig(g);
            var updateResult = result && _configurationBusinessLayer.Value.UpdateGoogleService(gservices);

            if (result == true && updateResult == true)
            {
                ViewData["Success"] = true;
                return Json(new { Success = true }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                ViewBag.MyList = data;
                ViewBag.help = GetSuccessMsg("Google-Help");
                ViewBag.Error = true;
                return Json(new { Success = false }, JsonRequestBehavior.AllowGet);

            }
        }

        /// <summary>
        /// Help texts are stored as messages and fetched by key, such as "SMTP-Help" or
        /// "Google-Tasks-Help".
        /// </summary>
        private string GetSuccessMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetSuccessMessage(key);
        }
    }
}
