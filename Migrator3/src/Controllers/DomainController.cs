/*
 * Serves the MVC actions that create, configure, verify, schedule, run, complete and delete
 * migration domains, all behind the ValidatePermissions filter. Actions reach storage through
 * business layer objects via their Value property. Before changing an existing domain, each action
 * checks that the session user is a super admin or holds that domain's permission. Adds, edits,
 * deletes, triggers and completions each write an audit log entry. Setup runs in order: AddDomain
 * creates the domain and its scheduler, SetMailboxMigrationType picks IMAP or EWS and blanks the
 * server settings, then the two Verify actions test and save each side. EditDomainConfig and
 * SaveConcurrentmailboxes then read and rewrite the Windows task "MailboxMigration\<domain
 * name>Scheduler", which TriggerDomain runs on demand.
 */
namespace Migrator3.Controllers
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using Migrator3.Common;
    using Migrator3.Models;

    #endregion Namespaces

    /// <summary>
    /// The domain controller.
    /// </summary>
    [ValidatePermissions]
    public class DomainController : ControllerBase
    {
        /// <summary>
        /// The add domain.
        /// </summary>
        /// <returns>
        /// The <see cref="ActionResult"/>.
        /// </returns>
        [HttpGet]
        public ActionResult AddDomain()
        {
            // The string "False" is the no-error value for the view's error slot; error paths put
            // message text there instead.
            this.ViewBag.error = "False";
            return this.View();
        }

        /// <summary>
        /// The add domain.
        /// </summary>
        /// <param name="domain">
        /// The domain.
        /// </param>
        /// <returns>
        /// The <see cref="ActionResult"/>.
        /// </returns>
        [HttpPost]
        public ActionResult AddDomain(AddDomainView domain)
        {
            this.ViewBag.error = "False";
            // Becomes true only when both a username and a password are posted, so a username
            // without a password adds no domain admin.
            var addsDomainAdmin = false;
            if (string.IsNullOrEmpty(domain.Username))
            {
                // With no username there is no admin account to create, so the password's
                // validation errors are dropped and cannot block the form.
                this.ModelState.Remove("password");
            }
            if (this.ModelState.IsValid)
            {
                // Adding a domain name that already exists falls through to the
                // "Domain-AlreadyExist" message below, and nothing is written.
                if (!_domainBusinessLayer.Value.CheckExistance(domain.DomainName))
                {
                    if (!string.IsNullOrEmpty(domain.Username) && !string.IsNullOrEmpty(domain.password))
                    {
                        // The username must be new. An existing user stops the add before the
                        // domain is saved, so nothing is left half created.
                        if (_userBusinessLayer.Value.GetUser(0, domain.Username) != null)
                        {
                            this.ViewBag.error = this.GetErrorMsg("User-AlreadyExist");
                            return this.View();
                        }
                        addsDomainAdmin = true;
                    }
                    // The GUID is set once when the domain is first created, and later updates
                    // here do not change it.
                    var guid = Guid.NewGuid().ToString();

                    var newDomain = new Domain { DomainName = domain.DomainName, Is360 = domain.Is365, DomainGuid = guid };

                    if (!addsDomainAdmin)
                    {
                        // A domain with no admin is saved first, and then its id is read back by
                        // name, because the id is needed for the redirect and the scheduler.
                        _domainBusinessLayer.Value.AddUpdate(newDomain);
                        var auditLog = this.CreateLogs("Add Domain", this.Session["UserName"].ToString(), domain.DomainName,
                            "The Domain: " + domain.DomainName + " is added for Migration by "
                            + this.Session["UserName"]);
                        _auditLogsBusinessLayer.Value.AddAuditLogs(auditLog);
                        var domainId = _domainBusinessLayer.Value.GetDomainIdByServerNames(domain.DomainName);
                        // The scheduler is created only after the domain row exists. If this
                        // fails, the domain stays saved and the form shows the scheduler error
                        // instead of redirecting.
                        var isScheduleCreated = _domainBusinessLayer.Value.AddScheduler(new Domain { DomainId = domainId, DomainName = newDomain.DomainName });
                        if (!isScheduleCreated)
                        {
                            this.ViewBag.error = this.GetErrorMsg("SchedulerCreation-Error");
                            return this.View();
                        }
                        // Only this no-admin path adds success = true, which EditDomainConfig
                        // turns into ViewData["Success"].
                        return this.RedirectToAction(
                        "EditDomainConfig",
                        "Domain",
                        new { id = domainId.ToString(), success = true });
                    }
                    else
                    {
                        // The admin user must exist before the domain is saved, because its UserId
                        // becomes the domain's AdminId.
                        _userBusinessLayer.Value.AddUser(domain.Username, domain.password, (int)UserRoleType.DomainAdmin);
                        var user = _userBusinessLayer.Value.GetUser(0, this.Request.Form["UserName"].ToLower());
                        newDomain.AdminId = user.UserId;
                        _domainBusinessLayer.Value.AddUpdate(newDomain);
                        var auditLog = this.CreateLogs("Add Domain", this.Session["UserName"].ToString(), domain.DomainName, "The Domain: " + domain.DomainName + " is added for Migration by " + this.Session["UserName"] + " with Domain Admin");
                        _auditLogsBusinessLayer.Value.AddAuditLogs(auditLog);
                        // Gives the new admin its permission row on the new domain, which
                        // MayChange and CheckPermission later rely on for non-super-admins.
                        _domainPermissionBusinessLayer.Value.DomainPermission_Add(
                            _domainBusinessLayer.Value.GetDomainIdByServerNames(domain.DomainName),
                            user.UserId,
                            "True");
                        var domainId = _domainBusinessLayer.Value.GetDomainIdByServerNames(domain.DomainName);
                        var isScheduleCreated = _domainBusinessLayer.Value.AddScheduler(new Domain { DomainId = domainId, DomainName = newDomain.DomainName });
                        if (!isScheduleCreated)
                        {
                            this.ViewBag.error = this.GetErrorMsg("SchedulerCreation-Error");
                            return this.View();
                        }
                        // Unlike the no-admin path, this redirect passes no success flag, so the
                        // edit page shows no success notice.
                        return this.RedirectToAction("EditDomainConfig", "Domain", new { id = domainId });
                    }
                }

                // Reached only when CheckExistance found the name; an invalid model skips straight
                // to the plain view below with no message.
                this.ViewBag.error = this.GetErrorMsg("Domain-AlreadyExist");
                return this.View();
            }

            return this.View();
        }

        /// <summary>
        /// Builds one audit entry, always typed "Domain" and stamped with the server's local time.
        /// The caller saves it through the audit logs business layer.
        /// </summary>
        private AuditLogs CreateLogs(string action, string actionBy, string actionOn, string actionDesc)
        {
            return new AuditLogs
            {
                Action = action,
                ActionBy = actionBy,
                ActionOn = actionOn,
                ActionDescription = actionDesc,
                ActionType = "Domain",
                ActionDateTime = DateTime.Now
            };
        }

        /// <summary>
        /// Whether the logged-in admin may change the domain: a super admin every domain, a domain admin only
        /// those it has the permission on.
        /// </summary>
        private bool MayChange(int domainId)
        {
            return Convert.ToInt32(this.Session["RoleId"]) == (int)UserRoleType.SuperAdmin
                || _domainPermissionBusinessLayer.Value.CheckPermission(domainId, Convert.ToInt32(this.Session["UserId"]));
        }

        /// <summary>
        /// The verify source server.
        /// </summary>
        /// <param name="domain">
        /// The domain.
        /// </param>
        /// <returns>
        /// The <see cref="JsonResult"/>.
        /// </returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult VerifySourceServer(Domain domain)
        {
            // A user without rights gets JSON data false, which is distinct from a failure message
            // string and from data true on success.
            if (!this.MayChange(domain.DomainId))
            {
                return this.Json(new { data = false }, JsonRequestBehavior.AllowGet);
            }
            var currentDomain = _domainBusinessLayer.Value.GetDomain(domain.DomainId);
            string message;
            // The branch follows the migration type stored on the domain, not one posted, so
            // SetMailboxMigrationType has to run before the domain is verified.
            switch (currentDomain.MigrationType)
            {
                case MigrationType.IMAP:
                    // For IMAP, the host, port and port type are tested. They are copied onto the
                    // loaded domain, but that copy is saved only if the check returns "Verified".
                    message = _domainBusinessLayer.Value.VerifyServer(
                        domain.SourceServer,
                        Convert.ToInt32(domain.SourceServerPort),
                        domain.SourceServerPortType,
                        domain.DomainId);
                    currentDomain.SourceServer = domain.SourceServer;
                    currentDomain.SourceServerPort = domain.SourceServerPort;
                    currentDomain.SourceServerPortType = domain.SourceServerPortType;
                    break;

                case MigrationType.EWS:
                    var result = _domainBusinessLayer.Value.VerifyServerEWS(
                        domain.DomainId,
                        domain.EWSSourceServerEmail,
                        domain.EWSSourceServerPassword,
                        domain.SourceEWSurl);
                    message = result.ErrorReason;
                    // The EWS admin email and password are kept only when the global admin option
                    // is on; otherwise both are stored as null.
                    currentDomain.EWSSourceServerEmail = domain.EnableSourceGlobalAdmin
                                                             ? domain.EWSSourceServerEmail
                                                             : null;
                    currentDomain.EWSSourceServerPassword = domain.EnableSourceGlobalAdmin
                                                                ? domain.EWSSourceServerPassword
                                                                : null;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Any reply other than the exact text "Verified" goes back to the client as the error
            // message, and nothing is saved.
            if (message != "Verified")
            {
                return this.Json(new { data = message }, JsonRequestBehavior.AllowGet);
            }

            currentDomain.SourceServerAuthType = domain.SourceServerAuthType;
            // OAuth settings are rebuilt only when the auth type string is "True"; otherwise the
            // stored settings are left as they were.
            if (domain.SourceServerAuthType == "True")
            {
                // Scopes typed one per line are joined into one space-separated string. For
                // example "a\r\n  b" becomes "a   b" and then "a b". EditDomainConfig splits it
                // back on spaces.
                domain.SourceAdditionalScope = domain.SourceAdditionalScope.Replace("\r\n", " ");
                domain.SourceAdditionalScope = System.Text.RegularExpressions.Regex.Replace(
                    domain.SourceAdditionalScope,
                    @"\s+",
                    " ");
                var values = SerializeDetails(
                    domain.SourceClientId,
                    domain.SourceClientSecret,
                    domain.SourceDiscoveryDocumentUrl,
                    domain.SourceAdditionalScope);
                currentDomain.SourceServerOAuthSettings = values;
            }
            currentDomain.SourceEWSurl = domain.SourceEWSurl;
            _domainBusinessLayer.Value.AddUpdate(currentDomain);
            return this.Json(new { data = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The choose mailbox migration type.
        /// </summary>
        /// <param name="domain">
        /// The domain.
        /// </param>
        /// <returns>
        /// The <see cref="JsonResult"/>.
        /// </returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult SetMailboxMigrationType(Domain domain)
        {
            if (!this.MayChange(domain.DomainId))
            {
                return this.Json(new { data = false }, JsonRequestBehavior.AllowGet);
            }
            var currentDomain = _domainBusinessLayer.Value.GetDomain(domain.DomainId);
            // Changing the type blanks both source and target server settings, so servers verified
            // under the old type cannot be used with the new one. Both sides must be verified
            // again.
            currentDomain.MigrationType = domain.MigrationType;

            // clear existing servers
            currentDomain.TargetEWSurl = currentDomain.SourceEWSurl = string.Empty;
            currentDomain.TargetServer = currentDomain.SourceServer = string.Empty;
            currentDomain.TargetServerPort = currentDomain.SourceServerPort = null;
            currentDomain.TargetServerPortType = currentDomain.SourceServerPortType = string.Empty;
            currentDomain.EWSTargetServerEmail = currentDomain.EWSSourceServerEmail = string.Empty;
            currentDomain.EWSTargetServerPassword = currentDomain.EWSSourceServerPassword = string.Empty;

            _domainBusinessLayer.Value.AddUpdate(currentDomain);
            return this.Json(new { data = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The verify target server.
        /// </summary>
        /// <param name="domain">
        /// The domain.
        /// </param>
        /// <returns>
        /// The <see cref="JsonResult"/>.
        /// </returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult VerifyTargetServer(Domain domain)
        {
            if (!this.MayChange(domain.DomainId))
            {
                return this.Json(new { data = false }, JsonRequestBehavior.AllowGet);
            }
            var currentDomain = _domainBusinessLayer.Value.GetDomain(domain.DomainId);

            string message;
            // Works like VerifySourceServer: the branch follows the stored migration type, and any
            // reply other than "Verified" is returned without saving.
            switch (currentDomain.MigrationType)
            {
                case MigrationType.IMAP:
                    message = _domainBusinessLayer.Value.VerifyServer(
                        domain.TargetServer,
                        Convert.ToInt32(domain.TargetServerPort),
                        domain.TargetServerPortType,
                        domain.DomainId);
                    currentDomain.TargetServer = domain.TargetServer;
                    currentDomain.TargetServerPort = domain.TargetServerPort;
                    currentDomain.TargetServerPortType = domain.TargetServerPortType;
                    break;

                case MigrationType.EWS:
                    var result = _domainBusinessLayer.Value.VerifyServerEWS(
                        domain.DomainId,
                        domain.EWSTargetServerEmail,
                        domain.EWSTargetServerPassword,
                        domain.TargetEWSurl);
                    message = result.ErrorReason;
                    currentDomain.EWSTargetServerPassword = domain.EnableTargetGlobalAdmin
                                                                ? domain.EWSTargetServerPassword
                                                                : null;
                    currentDomain.EWSTargetServerEmail = domain.EnableTargetGlobalAdmin
                                                             ? domain.EWSTargetServerEmail
                                                             : null;
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (message != "Verified")
            {
                return this.Json(new { data = message }, JsonRequestBehavior.AllowGet);
            }

            // The Is360 flag comes from the posted form. When it is set, the on-premises Exchange
            // credential check is skipped and counted as "Verified".
            var credentialsMessage = domain.Is360
                          ? "Verified"
                          : _domainBusinessLayer.Value.VerifyExchangeCredentials(
                              domain.TargetServer,
                              domain.TargetExchangeUserName,
                              domain.TargetExchangePassword,
                              domain.DomainId);
            if (credentialsMessage == "Verified")
            {
                currentDomain.TargetEWSurl = domain.TargetEWSurl;
                currentDomain.TargetFolderPrefix = domain.TargetFolderPrefix;
                // Exchange server, OU path and credentials are stored only for non-360 domains;
                // for 360 the stored values are left unchanged.
                if (!domain.Is360)
                {
                    currentDomain.TargetServer = domain.TargetServer;
                    currentDomain.TargetExchangeOuPath = domain.TargetExchangeOuPath;
                    currentDomain.TargetExchangeUserName = domain.TargetExchangeUserName;
                    currentDomain.TargetExchangePassword = domain.TargetExchangePassword;
                }

                currentDomain.TargetServerAuthType = domain.TargetServerAuthType;
                // Same scope handling as on the source side: line breaks and runs of whitespace
                // become single spaces before the settings are serialized.
                if (domain.TargetServerAuthType == "True")
                {
                    domain.TargetAdditionalScope = domain.TargetAdditionalScope.Replace("\r\n", " ");
                    domain.TargetAdditionalScope = System.Text.RegularExpressions.Regex.Replace(
                        domain.TargetAdditionalScope,
                        @"\s+",
                        " ");
                    var values = SerializeDetails(
                        domain.TargetClientId,
                        domain.TargetClientSecret,
                        domain.TargetDiscoveryDocumentUrl,
                        domain.TargetAdditionalScope);
                    currentDomain.TargetServerOAuthSettings = values;
                }

                _domainBusinessLayer.Value.AddUpdate(currentDomain);
                return this.Json(new { data = true }, JsonRequestBehavior.AllowGet);
            }

            // Reached when the Exchange credential check fails; its message goes back to the
            // client and nothing is saved.
            return this.Json(new { data = credentialsMessage }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The edit domain config.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <param name="error">
        /// The error.
        /// </param>
        /// <param name="success">
        ///  The success.
        /// </param>
        /// <returns>
        /// The <see cref="ActionResult"/>.
        /// </returns>
        [HttpGet]
        public ActionResult EditDomainConfig(string id, string error, string success)
        {
            // A non-numeric id makes Convert.ToInt32 throw. The error is logged and the user is
            // sent to InvalidRequest rather than to Home.
            try
            {
                if (id == null)
                {
                    return this.RedirectToAction("Index", "Home");
                }

                // Session values are converted on every request. Only a super admin skips the
                // per-domain permission check.
                if (Convert.ToInt32(this.Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
                {
                    if (!_domainPermissionBusinessLayer.Value.CheckPermission(
                            Convert.ToInt32(id),
                            Convert.ToInt32(this.Session["UserId"])))
                    {
                        return this.RedirectToAction("Index", "Home");
                    }
                }
            }
            catch (Exception e)
            {
                _exceptionBusinessLayer.Value.AddExceptionLog(
                    "Domain controller",
                    "EditDomainConfig",
                    "Domain id= " + id,
                    e.ToString());
                return this.RedirectToAction("InvalidRequest", "Home", new { type = "Domain", id });
            }
            try
            {
                // The ConMailboxes flag follows the role on the stored user record, not the
                // session role, and a failed lookup sends the user Home.
                var user = _userBusinessLayer.Value.GetUser(Convert.ToInt32(this.Session["UserId"]), null);
                this.ViewBag.ConMailboxes = user.RoleId == (int)UserRoleType.SuperAdmin;
            }
            catch
            {
                return this.RedirectToAction("Index", "Home");
            }
            this.ViewBag.error = "False";
            try
            {
                var domain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
                if (domain == null)
                {
                    return this.RedirectToAction("InvalidRequest", "Home", new { type = "Domain", id });
                }

                // Reads the domain's scheduled task back into form fields, and any failure in the
                // inner try falls back to defaults.
                using (var service = new Microsoft.Win32.TaskScheduler.TaskService())
                {
                    Microsoft.Win32.TaskScheduler.Task task = null;
                    Microsoft.Win32.TaskScheduler.TriggerCollection trigger = null;
                    try
                    {
                        task = service.GetTask("MailboxMigration\\" + domain.DomainName + "Scheduler");
                        trigger = task.Definition.Triggers;
                        // The interval is kept in mixed units: 5, 15 and 30 are minutes, and
                        // anything else is hours. For example, a 2-hour repeat gives TotalMinutes
                        // 120, which matches none of the three, so 2 is stored.
                        // SaveConcurrentmailboxes decodes the value the same way.
                        if (trigger[0].Repetition.Interval.TotalMinutes.Equals(5))
                        {
                            domain.SchedulerInterval = 5;
                        }
                        else if (trigger[0].Repetition.Interval.TotalMinutes.Equals(15))
                        {
                            domain.SchedulerInterval = 15;
                        }
                        else if (trigger[0].Repetition.Interval.TotalMinutes.Equals(30))
                        {
                            domain.SchedulerInterval = 30;
                        }
                        else
                        {
                            domain.SchedulerInterval = trigger[0].Repetition.Interval.TotalHours;
                        }
                        // A zero interval means the trigger does not repeat, so the repeat
                        // checkbox is shown unchecked.
                        domain.SchedulerRepeat = domain.SchedulerInterval == 0 ? false : true;
                        domain.SchedulerTriggerDate = trigger[0].StartBoundary.Date;
                        domain.SchedulerTriggerTime = trigger[0].StartBoundary;
                    }
                    catch
                    {
                        // If the task cannot be read, the form shows a repeating 30-minute
                        // schedule starting now.
                        domain.SchedulerInterval = 30;
                        domain.SchedulerRepeat = domain.SchedulerInterval == 0 ? false : true;
                        domain.SchedulerTriggerDate = DateTime.Now;
                        domain.SchedulerTriggerTime = DateTime.Now;
                    }
                }
                // Stored zeros are shown as defaults: one concurrent mailbox and a size of 30.
                domain.ConcurrentMailboxes = domain.ConcurrentMailboxes == 0 ? 1 : domain.ConcurrentMailboxes;
                domain.ConcurrentMailboxSize = domain.ConcurrentMailboxSize == 0 ? 30 : domain.ConcurrentMailboxSize;
                // The stored Exchange password is never sent to the form, so it must be typed
                // again on every save.
                domain.TargetExchangePassword = null;
                // A port of 0 is shown as an empty field rather than as 0.
                domain.TargetServerPort = domain.TargetServerPort == 0 ? null : domain.TargetServerPort;
                domain.SourceServerPort = domain.SourceServerPort == 0 ? null : domain.SourceServerPort;
                // Stored OAuth settings are unpacked by the key names SerializeDetails writes.
                // Settings that cannot be deserialized come back as null, and this block is
                // skipped.
                var parameters = this.DeserializeDetails(domain.SourceServerOAuthSettings);
                if (parameters != null)
                {
                    domain.SourceClientId = parameters.FirstOrDefault(a => a.Key == "ClientID").Value.ToString();
                    domain.SourceClientSecret = parameters.FirstOrDefault(a => a.Key == "Client Secret").Value.ToString();
                    domain.SourceDiscoveryDocumentUrl = parameters.FirstOrDefault(a => a.Key == "Discovery Document URI").Value.ToString();
                    domain.SourceAdditionalScope = parameters.FirstOrDefault(a => a.Key == "Additional Scopes").Value.ToString();
                    // Spaces become line breaks again so each scope shows on its own line,
                    // reversing the joining done when the settings were saved.
                    domain.SourceAdditionalScope = domain.SourceAdditionalScope.Replace(" ", "\r\n");
                }
                var parametersTarget = this.DeserializeDetails(domain.TargetServerOAuthSettings);
                if (parametersTarget != null)
                {
                    domain.TargetClientId = parametersTarget.FirstOrDefault(a => a.Key == "ClientID").Value.ToString();
                    domain.TargetClientSecret = parametersTarget.FirstOrDefault(a => a.Key == "Client Secret").Value.ToString();
                    domain.TargetDiscoveryDocumentUrl = parametersTarget.FirstOrDefault(a => a.Key == "Discovery Document URI").Value.ToString();
                    domain.TargetAdditionalScope = parametersTarget.FirstOrDefault(a => a.Key == "Additional Scopes").Value.ToString();
                    domain.TargetAdditionalScope = domain.TargetAdditionalScope.Replace(" ", "\r\n");
                }
                // The "AddMailbox" error value is mapped to the "Domain-Configuration" message.
                if (error == "AddMailbox")
                {
                    this.ViewBag.error = this.GetErrorMsg("Domain-Configuration");
                }
                if (success == "True")
                {
                    this.ViewData["Success"] = true;
                }
                return this.View(domain);
            }
            catch (Exception)
            {
                // Any error while loading or preparing the domain sends the user to the
                // InvalidRequest page for this id.
                return this.RedirectToAction("InvalidRequest", "Home", new { type = "Domain", id });
            }
        }

        /// <summary>
        /// Serializes the OAuth settings to JSON.
        /// </summary>
        /// <param name="clientId">
        /// The client id.
        /// </param>
        /// <param name="clientSecret">
        /// The client secret.
        /// </param>
        /// <param name="disDocUrl">
        /// The discovery document url.
        /// </param>
        /// <param name="addSett">
        /// The additional scopes.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string SerializeDetails(string clientId, string clientSecret, string discoveryDocumentUrl, string additionalScopes)
        {
            // The four key names must stay exactly as written, because EditDomainConfig looks them
            // up by these strings. Json.NET writes each pair as an object with Key and Value
            // fields.
            var values = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("ClientID", clientId),
                new KeyValuePair<string, string>("Client Secret", clientSecret),
                new KeyValuePair<string, string>("Discovery Document URI", discoveryDocumentUrl),
                new KeyValuePair<string, string>("Additional Scopes", additionalScopes)
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(values);
        }

        /// <summary>
        /// The deserialize details.
        /// </summary>
        /// <param name="details">
        /// The details.
        /// </param>
        /// <returns>
        /// The <see cref="IList"/>.
        /// </returns>
        private IList<DetailKeyValuePairModel> DeserializeDetails(string details)
        {
            try
            {
                // Reads the JSON written by SerializeDetails. Any error, such as a malformed
                // string, is swallowed, and the method returns null.
                var javaScriptSerialize = new System.Web.Script.Serialization.JavaScriptSerializer();

                return
                    javaScriptSerialize.Deserialize<IList<DetailKeyValuePairModel>>(details);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The edit domain config.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <param name="d">
        /// The d.
        /// </param>
        /// <returns>
        /// The <see cref="ActionResult"/>.
        /// </returns>
        [HttpPost]
        public ActionResult EditDomainConfig(string id, Domain d)
        {
            // Both the route id and the posted DomainId must pass the permission check, so a user
            // cannot post changes for a domain they lack rights on.
            if (id == null || !this.MayChange(Convert.ToInt32(id)) || !this.MayChange(d.DomainId))
            {
                return this.RedirectToAction("Index", "Home");
            }
            var currentdomain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
            // State and admin are taken from the stored record, so whatever the form posts for
            // them is overwritten before d is saved.
            d.StateId = currentdomain.StateId;
            d.AdminId = currentdomain.AdminId;
            var state = _stateBusinessLayer.Value.GetState(currentdomain.StateId);
            this.ViewBag.StateName = state.StateName;
            this.ViewBag.error = "False";
            if (d.Is360)
            {
                // A 360 target has no Exchange OU or credentials, so their validation errors are
                // dropped.
                this.ModelState.Remove("TargetExchangeOuPath");
                this.ModelState.Remove("Confirmpassword");
                this.ModelState.Remove("TargetExchangePassword");
                this.ModelState.Remove("TargetExchangeUserName");
            }
            if (!this.ModelState.IsValid)
            {
                return this.View(d);
            }
            this.ViewBag.error = "False";
            // The checks run in a chain: source server, then target server, then Exchange
            // credentials. The first one that is not "Verified" supplies the error message, and
            // nothing is saved.
            var sourceMessage = _domainBusinessLayer.Value.VerifyServer(
                d.SourceServer,
                Convert.ToInt32(d.SourceServerPort),
                d.SourceServerPortType,
                currentdomain.DomainId);
            // Both servers are tested with the IMAP-style VerifyServer, whatever the domain's
            // stored migration type is.
            if (sourceMessage == "Verified")
            {
                var targetMessage = _domainBusinessLayer.Value.VerifyServer(
                    d.TargetServer,
                    Convert.ToInt32(d.TargetServerPort),
                    d.TargetServerPortType,
                    currentdomain.DomainId);
                if (targetMessage == "Verified")
                {
                    string credentialsMessage;
                    if (d.Is360)
                    {
                        credentialsMessage = "Verified";
                    }
                    else
                    {

                        credentialsMessage = _domainBusinessLayer.Value.VerifyExchangeCredentials(
                        d.TargetServer,
                        d.TargetExchangeUserName,
                        d.TargetExchangePassword,
                        currentdomain.DomainId);
                    }
                    if (credentialsMessage == "Verified")
                    {
                        // The whole posted domain is saved, not a merge into the stored one, so
                        // any field missing from the form replaces the stored value.
                        _domainBusinessLayer.Value.AddUpdate(d);
                        var auditlog = this.CreateLogs("Update Domain", this.Session["UserName"].ToString(), currentdomain.DomainName, "The Domain: " + currentdomain.DomainName + " is Updated by "
+ this.Session["UserName"]);
                        _auditLogsBusinessLayer.Value.AddAuditLogs(auditlog);
                        return this.RedirectToAction("Index", "Home", new { success = "True" });
                    }

                    this.ViewBag.error = credentialsMessage;
                    return this.View(d);
                }

                this.ViewBag.error = targetMessage;
                return this.View(d);
            }

            this.ViewBag.error = sourceMessage;
            return this.View(d);
        }

        /// <summary>
        /// The delete domain.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <returns>
        /// The <see cref="JsonResult"/>.
        /// </returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteDomain(string id)
        {
            // A missing id or a failed permission check redirects instead of returning JSON,
            // unlike the true and false results below.
            if (id == null)
            {
                return this.RedirectToAction("Index", "Home");
            }
            if (Convert.ToInt32(this.Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
            {
                if (!_domainPermissionBusinessLayer.Value.CheckPermission(Convert.ToInt32(id), Convert.ToInt32(this.Session["UserId"])))
                {
                    return this.RedirectToAction("Index", "Home");
                }
            }
            // The domain is loaded before it is deleted so its name is still available for the
            // audit entry.
            var domaindata = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
            var result = _domainBusinessLayer.Value.DeleteDomain(Convert.ToInt32(id));

            // A failed delete returns false and writes no audit entry.
            if (!result)
            {
                return this.Json(result, JsonRequestBehavior.AllowGet);
            }
            var auditlog = this.CreateLogs("Delete Domain", this.Session["UserName"].ToString(), domaindata.DomainName, "The Domain: " + domaindata.DomainName + " is Deleted by "
+ this.Session["UserName"]);
            _auditLogsBusinessLayer.Value.AddAuditLogs(auditlog);

            return this.Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The trigger domain.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <returns>
        /// The <see cref="JsonResult"/>.
        /// </returns>
        [HttpGet]
        public ActionResult TriggerDomain(string id)
        {
            if (id == null)
            {
                return this.RedirectToAction("Index", "Home");
            }
            if (Convert.ToInt32(this.Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
            {
                if (!_domainPermissionBusinessLayer.Value.CheckPermission(Convert.ToInt32(id), Convert.ToInt32(this.Session["UserId"])))
                {
                    return this.RedirectToAction("Index", "Home");
                }
            }
            var result = false;

            var domaindata = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));

            // The task name is built as in EditDomainConfig. For example a domain "mail.test"
            // gives /RUN /TN "MailboxMigration\mail.testScheduler". Double quotes are removed from
            // the name so it cannot end the quoted argument early.
            var taskname = domaindata.DomainName + "Scheduler";
            var arg = string.Format("/RUN /TN \"MailboxMigration\\{0}\"", taskname.Replace("\"", string.Empty));

            var start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "schtasks.exe",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                Arguments = arg
            };

            var process = System.Diagnostics.Process.Start(start);

            try
            {
                // Standard error is read to the end before waiting, so the child process does not
                // block on a full pipe. The wait then gives it up to five seconds to exit.
                var error = process.StandardError.ReadToEnd();

                process.WaitForExit(5000);

                // Any text on standard error counts as a failure, and it is logged in the audit
                // entry below as the reason.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    throw new Exception(error);
                }

                // Success here means only that the run request raised no error output; it says
                // nothing about the migration itself.
                result = true;
                var auditlog = this.CreateLogs("Trigger Domain", this.Session["UserName"].ToString(), domaindata.DomainName,
                "The Domain: " + domaindata.DomainName + " is Trigger by " + this.Session["UserName"]);
                _auditLogsBusinessLayer.Value.AddAuditLogs(auditlog);
            }
            catch (Exception e)
            {
                result = false;

                var auditlog = this.CreateLogs("Trigger Domain", this.Session["UserName"].ToString(), domaindata.DomainName,
                "The Domain: " + domaindata.DomainName + " cannot be Triggered. Error: " + e.Message);
                _auditLogsBusinessLayer.Value.AddAuditLogs(auditlog);
            }

            return this.Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The complete domain.
        /// </summary>
        /// <param name="id">
        /// The id.
        /// </param>
        /// <returns>
        /// The <see cref="JsonResult" />.
        /// </returns>
        [HttpGet]
        public ActionResult CompleteDomain(string id)
        {
            if (id == null)
            {
                return this.RedirectToAction("Index", "Home");
            }
            if (Convert.ToInt32(this.Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
            {
                if (!_domainPermissionBusinessLayer.Value.CheckPermission(Convert.ToInt32(id),
                                                                         Convert.ToInt32(this.Session["UserId"])))
                {
                    return this.RedirectToAction("Index", "Home");
                }
            }
            var domaindata = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
            // The scheduled task is removed before the domain is marked complete, so it does not
            // run again. ListDomains then leaves out domains whose state is "Completed".
            _domainBusinessLayer.Value.DeleteScheduler(domaindata);
           _domainBusinessLayer.Value.CompleteDomain(Convert.ToInt32(id));
            var auditlog = this.CreateLogs("Complete Domain", this.Session["UserName"].ToString(), domaindata.DomainName, "The Domain: " + domaindata.DomainName + " is completed by "
+ this.Session["UserName"]);
            _auditLogsBusinessLayer.Value.AddAuditLogs(auditlog);
            // This path always returns true; only the permission and null-id checks above return
            // something else.
            return this.Json(true, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The list domains.
        /// </summary>
        /// <returns>
        /// The <see cref="JsonResult"/>.
        /// </returns>
        [HttpGet]
        public JsonResult ListDomains()
        {
            // Lists every domain except completed ones and turns each into an HTML list item
            // linking to /Mailbox/AddMailbox/<DomainId>. The name is HTML-encoded before it goes
            // into the markup.
            var domains = _domainBusinessLayer.Value.ListDomains(0, null, 0, 1, int.MaxValue - 1).Where(a => a.DomainState != "Completed").ToList();
            var data = domains.Select(domain => "<li><a href=\"/Mailbox/AddMailbox/" + domain.DomainId + "\">" + System.Web.HttpUtility.HtmlEncode(domain.DomainName) + "</a></li>").ToList();
            return this.Json(data, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Saves the concurrency limits first, then rebuilds the first trigger of the domain's
        /// scheduled task from the posted schedule fields. It returns data false when the user
        /// lacks rights or the task cannot be registered again.
        /// </summary>
        [HttpPost]
        public JsonResult SaveConcurrentmailboxes(string id, Domain d)
        {
            if (!this.MayChange(d.DomainId))
            {
                return this.Json(new { data = false }, JsonRequestBehavior.AllowGet);
            }
            var domain = d;
            var currentDomain = _domainBusinessLayer.Value.GetDomain(domain.DomainId);
            currentDomain.ConcurrentMailboxes = domain.ConcurrentMailboxes;
            currentDomain.ConcurrentMailboxSize = domain.ConcurrentMailboxSize;
            // The concurrency values are saved before the task is touched, so they stay saved even
            // if the task update below fails.
            _domainBusinessLayer.Value.AddUpdate(currentDomain);

            using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
            {


            var task = ts.GetTask("MailboxMigration\\" + domain.DomainName + "Scheduler");
            var td = task.Definition;
            var trigger = new Microsoft.Win32.TaskScheduler.TimeTrigger();
            // The date comes from one field and the time of day from the other; for example, a
            // posted date with a time of 14:30 gives a start at 14:30 on that date.
            trigger.StartBoundary = domain.SchedulerTriggerDate.Date + domain.SchedulerTriggerTime.TimeOfDay;

            // Decodes the mixed units read in EditDomainConfig: 5, 15 or 30 become minutes, and
            // any other value becomes hours, so 2 means every 2 hours. With repeat off the
            // interval is zero, so the task runs once.
            if (domain.SchedulerInterval.Equals(5) || domain.SchedulerInterval.Equals(15) || domain.SchedulerInterval.Equals(30))
            {
                trigger.Repetition.Interval = domain.SchedulerRepeat
                   ? TimeSpan.FromMinutes(domain.SchedulerInterval)
                   : TimeSpan.FromMinutes(0);
            }
            else
            {
                trigger.Repetition.Interval = domain.SchedulerRepeat
                   ? TimeSpan.FromHours(domain.SchedulerInterval)
                   : TimeSpan.FromHours(0);
            }
            // Only the first trigger is replaced; any other triggers in the definition are kept.
            td.Triggers[0] = trigger;

            try
            {
                // The changed definition is written back to the task under the same path and name
                // it was read from.
                ts.RootFolder.RegisterTaskDefinition("MailboxMigration\\" + domain.DomainName + "Scheduler", td);
            }
            catch (Exception)
            {
                return this.Json(new { data = false }, JsonRequestBehavior.AllowGet);
            }
            }

            return this.Json(new { data = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Turns a message key such as "Domain-AlreadyExist" into the text the views show in their
        /// error slot.
        /// </summary>
        private string GetErrorMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetErrorMessage(key);
        }

        private string GetSuccessMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetSuccessMessage(key);
        }
    }
}
