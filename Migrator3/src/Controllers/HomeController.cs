using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

using System.IO;
using Migrator3.BusinessLayer;
using System.Net;
using System.Net.Mail;
using Migrator3.Models;
using Migrator3.Common;
using Newtonsoft.Json;

namespace Migrator3.Controllers
{
    /// <summary>
    /// The business-layer fields (_domainBusinessLayer, _mailboxBusinessLayer, _userBusinessLayer,
    /// _auditLogsBusinessLayer, _errorLogBusinessLayer, _messagesBusinessLayer) and _appSetting
    /// come from the base class. Calls reach the business layers through their Value property,
    /// except in the contacts error path, which builds its own DomainBusinessLayer.
    /// </summary>
    public class HomeController : ControllerBase
    {
        /// <summary>
        /// Loads no rows itself; it places only the total count and paging figures in ViewBag,
        /// while LoadDomain returns the rows for a given page as JSON.
        /// </summary>
        [ValidatePermissions]
        public ActionResult Index(string selectedState, string search, string success, int? page, int? pageSize)
        {
            // Login's system-user branch writes all three keys together, and a mailbox-owner
            // session has none of them, so an owner who opens this page is sent to Login.
            if (Session["UserName"] == null || Session["UserId"] == null || Session["RoleId"] == null)
            {
                return RedirectToAction("Login");
            }
            else
            {
                // success comes from the query string as text, so only the exact value "True"
                // turns on the success flag; "true" or "1" do not.
                if (success == "True")
                {
                    ViewData["Success"] = true;
                }

                ViewBag.state = selectedState;
                ViewBag.search = search;
                // When the query string leaves them out, the defaults are 10 rows per page and
                // page 1.
                if (pageSize == null) pageSize = 10;
                ViewBag.pageSize = Convert.ToInt32(pageSize);
                if (page == null)
                    page = 1;

                // A missing or empty state filter becomes 0. A non-numeric one makes
                // Convert.ToInt32 throw FormatException before any count is taken.
                int selStateValue = 0;
                if (!string.IsNullOrEmpty(selectedState))
                {
                    selStateValue = Convert.ToInt32(selectedState);
                }
                // A SuperAdmin passes 0 in place of a user id, and any other role passes its own
                // Session UserId. In both branches the count call passes page 1, whatever page was
                // requested.
                if (Convert.ToInt32(Session["RoleId"]) == (int)UserRoleType.SuperAdmin)
                {
                    int recordCount = _domainBusinessLayer.Value.GetDomainsCount(0, search, selStateValue, 1, Convert.ToInt32(pageSize));
                    ViewBag.totalRecords = recordCount;
                    // Pages are rounded up with decimal division. For example, 23 records at 10
                    // per page gives 2.3, so 3 pages; 0 records gives 0 pages. A pageSize of 0
                    // makes decimal.Divide throw DivideByZeroException.
                    ViewBag.totalPages = (int)Math.Ceiling(decimal.Divide(recordCount, Convert.ToInt32(pageSize)));
                }
                else
                {
                    int recordCount = _domainBusinessLayer.Value.GetDomainsCount(Convert.ToInt32(Session["UserId"]), search, selStateValue, 1, Convert.ToInt32(pageSize));
                    ViewBag.totalRecords = recordCount;
                    ViewBag.totalPages = (int)Math.Ceiling(decimal.Divide(recordCount, Convert.ToInt32(pageSize)));
                }
                // curPage tells the view which page to highlight. It is not checked against
                // totalPages, so page 9 of 3 passes through as given.
                ViewBag.curPage = Convert.ToInt32(page);
                return View();
            }
        }

        /// <summary>
        /// page and pageSize are non-nullable here. A request that leaves them out fails parameter
        /// binding with an error instead of getting the defaults Index applies.
        /// </summary>
        [ValidateSession]
        public JsonResult LoadDomain(string selectedState, string search, string success, int page, int pageSize)
        {
            if (success == "True")
            {
                ViewData["Success"] = true;
            }

            int selStateValue = 0;
            // SchedulerUpdate runs on every list request, before ListDomains is called, so
            // anything it writes is already in place when the rows are read.
            _domainBusinessLayer.Value.SchedulerUpdate();
            
            IEnumerable<Migrator3.Models.DomainView> sourceDomains;
            if (!string.IsNullOrEmpty(selectedState))
            {
                selStateValue = Convert.ToInt32(selectedState);
            }
            // Uses the same role rule as Index: a SuperAdmin lists with user id 0, and every other
            // role lists with its Session UserId.
            if (Convert.ToInt32(Session["RoleId"]) == (int)UserRoleType.SuperAdmin)
            {
                // ToList materialises the rows, so the state edits below change the same objects
                // that Json later serialises, instead of a query that would run again.
                sourceDomains = _domainBusinessLayer.Value.ListDomains(0, search, selStateValue, page, pageSize).ToList();

                int recordCount = _domainBusinessLayer.Value.GetDomainsCount(0, search, selStateValue, page, pageSize);
                ViewBag.totalRecords = recordCount;
                ViewBag.totalPages = (int)Math.Ceiling(decimal.Divide(recordCount, pageSize));
            }
            else
            {
                sourceDomains = _domainBusinessLayer.Value.ListDomains(Convert.ToInt32(Session["UserId"]), search, selStateValue, page, pageSize).ToList();

                int recordCount = _domainBusinessLayer.Value.GetDomainsCount(Convert.ToInt32(Session["UserId"]), search, selStateValue, page, pageSize);
                ViewBag.totalRecords = recordCount;
                ViewBag.totalPages = (int)Math.Ceiling(decimal.Divide(recordCount, pageSize));
            }

            //Fix Domain State
            foreach (Migrator3.Models.DomainView domainObject in sourceDomains)
            {
                // Stored states are relabelled only for the response: "Migrated" is sent as
                // "Migrating" and "Waiting" as "New"; other states pass through. Nothing here
                // writes the new labels back.
                if (domainObject.DomainState == "Migrated") domainObject.DomainState = "Migrating";
                else if (domainObject.DomainState == "Waiting") domainObject.DomainState = "New";
            }

            // AllowGet is required because MVC's JsonResult refuses GET requests by default with
            // InvalidOperationException, and this action serves GETs.
            return Json(sourceDomains, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Shows the sign-in form unless a system user is already signed in. isError lets a caller
        /// send the user back with the mailbox sign-in error, and id goes to the view as
        /// ViewBag.guid.
        /// </summary>
        [HttpGet]
        public ActionResult Login(string id = "", bool isError = false)
        {
            if (Session["UserName"] != null && Session["UserId"] != null && Session["RoleId"] != null)
            {
                return RedirectToAction("Index", "Home");
            }
            else
            {
                if (isError)
                {
                    ViewData["Error"] = GetErrorMsg("InvalidMailbox-Login");
                }
                ViewBag.guid = id;
                return View();
            }
        }

        /// <summary>
        /// Tries mailbox sign-in first when the name contains "@". Otherwise, or when the mailbox
        /// case is unrecognised, it tries system-user sign-in with the same credentials. An invalid
        /// ModelState skips both checks and redisplays the form without an error message.
        /// </summary>
        [HttpPost]
        public ActionResult Login(Migrator3.Models.Login user)
        {
            if (ModelState.IsValid)
            {
                Tuple<bool, int, int> userVerification;
                if (user.UserName.Contains("@"))
                {
                    //Mailbox login
                    Tuple<bool, int, int, int, bool> mailboxVerification = _mailboxBusinessLayer.Value.VerifyUserMailbox(user.UserName, user.UserPassword);
                    // Two calls check the same credentials. VerifyUserMailbox's tuple supplies
                    // Item1 for the gmail.com test and Item2 and Item3 as the mailbox and domain
                    // ids in the UpdateSourceUpdateTarget case. CheckMailboxLoginCase decides
                    // whether sign-in succeeds and which case applies.
                    MailboxLoginCase mailboxLoginCaseObj = _mailboxBusinessLayer.Value.CheckMailboxLoginCase(user.UserName, user.UserPassword);
                    if (mailboxLoginCaseObj.verified)
                    {
                        Mailbox mailboxLoginObj;
                        Mailbox mailboxObj;
                        // LoginCase chooses where the owner goes: "Office365" leads to
                        // OfficeMailboxIndex, the create and clear cases to MailboxIndex, and
                        // "UpdateSourceUpdateTarget" to MailboxUpdate. An unknown value breaks out
                        // of the switch and falls through to the system-user check below.
                        switch (mailboxLoginCaseObj.LoginCase)
                        {
                            case "Office365":
                                mailboxLoginObj = new Mailbox();
                                mailboxLoginObj.MailboxAddress = user.UserName;
                                mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxLoginObj);
                                // A stored password that is non-empty and differs from the one
                                // typed counts as a reverification and sets SourceUpdate to
                                // "True". An equal or empty stored password counts as a first
                                // verification, with SourceUpdate "False". Both branches save the
                                // typed password and write an audit entry, differing only in the
                                // Action text.
                                if (mailboxObj.MailboxPassword != user.UserPassword && !String.IsNullOrEmpty(mailboxObj.MailboxPassword))
                                {
                                    mailboxObj.MailboxPassword = user.UserPassword;
                                    _mailboxBusinessLayer.Value.UpdateMailbox(mailboxObj);
                                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                                    {
                                        Action = "Mailbox Reverified",
                                        ActionBy = "application",
                                        ActionOn = mailboxObj.MailboxAddress,
                                        ActionDescription = "The Mailbox: " + mailboxObj.MailboxAddress + " is Verified by " + user.UserName,
                                        ActionType = "Mailbox",
                                        ActionDateTime = System.DateTime.Now
                                    });
                                    // OfficeMailboxIndex reads Session["Office365TargetMailbox"]
                                    // with ToString, so this case sets it on both branches. An
                                    // empty string there makes that page offer the source address
                                    // as the target.
                                    if (mailboxObj.Office365MailboxAddress != "")
                                    {
                                        Session["Office365TargetMailbox"] = mailboxObj.Office365MailboxAddress;
                                    }
                                    else
                                    {
                                        Session["Office365TargetMailbox"] = "";
                                    }

                                    Session["Mailboxid"] = mailboxObj.MailboxId;
                                    Session["Domainid"] = mailboxObj.DomainId;
                                    Session["MailboxAddress"] = user.UserName;
                                    Session["SourceUpdate"] = "True";
                                    // Session.Timeout is in minutes, so a signed-in owner stays
                                    // signed in through 180 minutes of inactivity.
                                    Session.Timeout = 180;
                                }
                                else
                                {
                                    if (mailboxObj.Office365MailboxAddress != "")
                                    {
                                        Session["Office365TargetMailbox"] = mailboxObj.Office365MailboxAddress;
                                    }
                                    else
                                    {
                                        Session["Office365TargetMailbox"] = "";
                                    }

                                    mailboxObj.MailboxPassword = user.UserPassword;
                                    _mailboxBusinessLayer.Value.UpdateMailbox(mailboxObj);
                                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                                    {
                                        Action = "Mailbox Verified",
                                        ActionBy = "application",
                                        ActionOn = mailboxObj.MailboxAddress,
                                        ActionDescription = "The Mailbox: " + mailboxObj.MailboxAddress + " is Verified by " + user.UserName,
                                        ActionType = "Mailbox",
                                        ActionDateTime = System.DateTime.Now
                                    });
                                    Session["Mailboxid"] = mailboxObj.MailboxId;
                                    Session["Domainid"] = mailboxObj.DomainId;
                                    Session["MailboxAddress"] = user.UserName;
                                    Session["SourceUpdate"] = "False";
                                    Session.Timeout = 180;
                                }
                                // The name is lowercased here only for the gmail.com test;
                                // Session["MailboxAddress"] has already been stored with the
                                // casing that was typed. Contains matches "gmail.com" anywhere in
                                // the name.
                                user.UserName = user.UserName.ToLower();
                                // Both outcomes end at OfficeMailboxIndex, because
                                // AddTargetMailbox only redirects there. The gmail.com path also
                                // sets the target-mailbox session value once more before leaving.
                                if (user.UserName.Contains("gmail.com") && mailboxVerification.Item1)
                                {
                                    if (mailboxObj.Office365MailboxAddress != "")
                                    {
                                        Session["Office365TargetMailbox"] = mailboxObj.Office365MailboxAddress;
                                    }
                                    else
                                    {
                                        Session["Office365TargetMailbox"] = "";
                                    }
                                    return RedirectToAction("AddTargetMailbox");
                                }
                                else
                                {
                                    return RedirectToAction("OfficeMailboxIndex");
                                }
                            // Saves the typed password as the source password and stores the
                            // mailbox ids. This case writes no audit entry and does not set
                            // Session.Timeout or Office365TargetMailbox.
                            case "UpdateSourceCreateTarget":
                                mailboxObj = new Mailbox();
                                mailboxObj.MailboxAddress = user.UserName;
                                mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                                mailboxObj.MailboxPassword = user.UserPassword;
                                _mailboxBusinessLayer.Value.UpdateMailbox(mailboxObj);
                                Session["Mailboxid"] = mailboxObj.MailboxId;
                                Session["Domainid"] = mailboxObj.DomainId;
                                Session["MailboxAddress"] = user.UserName;
                                return RedirectToAction("MailboxIndex");
                            // CreateTarget and Clear only load the mailbox by address and store
                            // its ids in the session; neither saves anything.
                            case "CreateTarget":
                                mailboxObj = new Mailbox();
                                mailboxObj.MailboxAddress = user.UserName;
                                mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                                Session["Mailboxid"] = mailboxObj.MailboxId;
                                Session["Domainid"] = mailboxObj.DomainId;
                                Session["MailboxAddress"] = user.UserName;
                                return RedirectToAction("MailboxIndex");
                            case "Clear":
                                mailboxObj = new Mailbox();
                                mailboxObj.MailboxAddress = user.UserName;
                                mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                                Session["Mailboxid"] = mailboxObj.MailboxId;
                                Session["Domainid"] = mailboxObj.DomainId;
                                Session["MailboxAddress"] = user.UserName;
                                return RedirectToAction("MailboxIndex");
                            // The password stored on the record and the one just typed are both
                            // passed to TargetExchangeMailboxChangePassword. Its result is kept as
                            // the text "true" or "false" in Session["UpdateMailbox"], which
                            // MailboxUpdate turns into its message.
                            case "UpdateSourceUpdateTarget":
                                mailboxObj = new Mailbox();
                                mailboxObj.MailboxAddress = user.UserName;
                                mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                                bool TargetUpdateStatus = _mailboxBusinessLayer.Value.TargetExchangeMailboxChangePassword(mailboxObj.DomainId, mailboxObj.MailboxId, mailboxObj.MailboxPassword, user.UserPassword);

                                if (TargetUpdateStatus)
                                {
                                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                                    {
                                        Action = "Mailbox Reverified",
                                        ActionBy = "application",
                                        ActionOn = mailboxObj.MailboxAddress,
                                        ActionDescription = "The Mailbox: " + mailboxObj.MailboxAddress + " is updated by " + user.UserName,
                                        ActionType = "Mailbox",
                                        ActionDateTime = System.DateTime.Now
                                    });
                                    Session["UpdateMailbox"] = "true";
                                }
                                else
                                {
                                    Session["UpdateMailbox"] = "false";
                                }
                                // In this case the session ids come from VerifyUserMailbox's
                                // tuple, not from the mailbox record loaded above.
                                Session["Mailboxid"] = mailboxVerification.Item2;
                                Session["Domainid"] = mailboxVerification.Item3;
                                Session["MailboxAddress"] = user.UserName;
                                Session.Timeout = 180;
                                return RedirectToAction("MailboxUpdate");
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // A name containing "@" that fails mailbox verification never reaches the
                        // system-user check.
                        ViewData["Error"] = GetErrorMsg("InvalidMailbox-Login");
                        return View();
                    }

                }

                //Admin Login
                userVerification = _userBusinessLayer.Value.VerifySystemUser(user.UserName, user.UserPassword);
                // VerifySystemUser's tuple holds success in Item1, the user id in Item2 and the
                // role id in Item3. All three session keys are written together so that Index's
                // check passes, and the name is stored lowercased.
                if (userVerification.Item1)
                {
                    Session["UserId"] = userVerification.Item2;
                    Session["RoleId"] = userVerification.Item3;

                    Session["UserName"] = user.UserName.ToLower();
                    Session.Timeout = 180;
                    return RedirectToAction("Index");

                }
                else
                {
                    // A failed system sign-in only sets the message; control falls to the final
                    // View() and the form is shown again.
                    ViewData["Error"] = GetErrorMsg("InvalidAdmin-Login");
                }

            }

            return View();
        }

        /// <summary>
        /// Only forwards to the GET OfficeMailboxIndex, which then needs the mailbox session keys.
        /// Login's gmail.com path and the OAuth callbacks redirect here.
        /// </summary>
        public ActionResult AddTargetMailbox()
        {
            return RedirectToAction("OfficeMailboxIndex");
        }

        /// <summary>
        /// Page the OAuth callbacks return to, with ContactsSuccess, CalendarSuccess or TaskSuccess
        /// in TempData. Because of the ?. operator, ViewBag.MailboxAddress is null when no owner is
        /// signed in, rather than an exception being thrown.
        /// </summary>
        [HttpGet]
        public ActionResult CCTGoogle()
        {
            ViewBag.MailboxId = Session["Mailboxid"];
            ViewBag.MailboxAddress = Session["MailboxAddress"]?.ToString();
            return View();
        }

        /*Google Oauth Starts*/
        [HttpGet]
        public ActionResult OAuthContacts()
        {
            // Config section 3 is read as a positional list. This flow takes entry 0 as the client
            // id and entry 3 as the redirect URI, and GetAccessToken adds entry 1 as the secret. A
            // list shorter than the index throws ArgumentOutOfRangeException.
            int googleConfigSectionId = 3;
            List<Config> lstConfig = _mailboxBusinessLayer.Value.GoogleCredentials(googleConfigSectionId);

            GoogleCredentials gcObj = new GoogleCredentials();
            gcObj.GoogleClientId = lstConfig[0].Value;
            gcObj.RedirectUri = lstConfig[3].Value;

            if (Request.QueryString["code"] != null)
                GetAccessToken();

            string clientId = gcObj.GoogleClientId; // Client_ID from Google Developer console.
            string redirectURI = gcObj.RedirectUri; // Redirect_URI from Google Developer console

            // The consent URL asks for the contacts feed scope with access_type=offline and
            // approval_prompt=force, so Google shows the consent screen again and grants offline
            // access with the code.
            return Redirect("https://accounts.google.com/o/oauth2/auth?redirect_uri=" + redirectURI +
                "&response_type=code&client_id=" + clientId +
                "&scope=https://www.google.com/m8/feeds/&approval_prompt=force&access_type=offline");
        }

        /// <summary>
        /// Calendar uses its own client from the same section: entry 5 as the client id and entry 7
        /// as the redirect URI, with entry 6 as the secret in CalGetAccessToken.
        /// </summary>
        [HttpGet]
        public ActionResult OAuthCalendar()
        {
            int googleConfigSectionId = 3;
            List<Config> lstConfig = _mailboxBusinessLayer.Value.GoogleCredentials(googleConfigSectionId);

            GoogleCredentials gcObj = new GoogleCredentials();
            gcObj.GoogleClientId = lstConfig[5].Value;
            gcObj.RedirectUri = lstConfig[7].Value;

            string clientId = gcObj.GoogleClientId; // Client_ID from Google Developer console.
            string redirectURI = gcObj.RedirectUri; // Redirect_URI from Google Developer console

            // Sends the owner to Google's v2 authorization endpoint with the calendar scope and
            // offline access. Unlike the contacts URL, it does not force the consent prompt.
            return Redirect("https://accounts.google.com/o/oauth2/v2/auth/oauthchooseaccount?access_type=offline&response_type=code&client_id=" + clientId +
                    "&redirect_uri=" + redirectURI + "&scope=https://www.googleapis.com/auth/calendar&flowName=GeneralOAuthFlow");
      
        }

        /// <summary>
        /// Tasks uses entries 8 (client id) and 10 (redirect URI) of the same section, with entry 9
        /// as the secret in TaskGetAccessToken.
        /// </summary>
        [HttpGet]
        public ActionResult OAuthTasks()
        {
            int googleConfigSectionId = 3;
            List<Config> lstConfig = _mailboxBusinessLayer.Value.GoogleCredentials(googleConfigSectionId);

            GoogleCredentials gcObj = new GoogleCredentials();
            gcObj.GoogleClientId = lstConfig[8].Value;
            gcObj.RedirectUri = lstConfig[10].Value;

            string clientId = gcObj.GoogleClientId; // Client_ID from Google Developer console.
            string redirectURI = gcObj.RedirectUri; // Redirect_URI from Google Developer console

            return Redirect("https://accounts.google.com/o/oauth2/v2/auth/oauthchooseaccount?access_type=offline&response_type=code&client_id=" + clientId +
                    "&redirect_uri=" + redirectURI + "&scope=https://www.googleapis.com/auth/tasks&flowName=GeneralOAuthFlow");

        }

        /// <summary>
        /// Without a code query value this returns null, which MVC sends as an empty response; with
        /// a code it runs the whole exchange in CalGetAccessToken.
        /// </summary>
        public ActionResult CalendarAccessToken()
        {
            if (Request.QueryString["code"] != null)
                return CalGetAccessToken();
            else 
                return null;
        }

        /// <summary>
        /// Exchanges the code for tokens, writes the raw token response to a file for the mailbox,
        /// marks Google services and saves the mailbox with IsGCalOAuth set. The outer try catches
        /// setup failures such as a short config list or no MailboxAddress in session; the inner
        /// one catches the rest. Both set CalendarSuccess to false and go to CCTGoogle.
        /// </summary>
        public ActionResult CalGetAccessToken()
        {
            try
            {
                GoogleServices gs = new GoogleServices();

                int googleConfigSectionId = 3;
                List<Config> lstConfig = _mailboxBusinessLayer.Value.GoogleCredentials(googleConfigSectionId);

                GoogleCredentials gcObj = new GoogleCredentials();
                gcObj.GoogleClientId = lstConfig[5].Value;
                gcObj.GoogleClientSecret = lstConfig[6].Value;
                gcObj.RedirectUri = lstConfig[7].Value;

                Mailbox mailboxObj = new Mailbox();
                // HttpSessionState keys ignore case, so DomainID, MailboxId and Mailboxid in this
                // method read the Domainid and Mailboxid values Login stored. A missing
                // MailboxAddress makes ToString throw, and the outer handler catches it.
                mailboxObj.MailboxAddress = Session["MailboxAddress"].ToString();
                mailboxObj.DomainId = Convert.ToInt32(Session["DomainID"]);

                string code = Request.QueryString["code"];
                string clientId = gcObj.GoogleClientId;
                string clientSecret = gcObj.GoogleClientSecret;
                string redirectURI = gcObj.RedirectUri;

                try
                {
                    HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                    objRequest.Method = "POST";

                    // This is an authorization-code grant. Each value is URL-encoded into a form
                    // body, and ContentLength is set from the UTF-8 byte count, which is larger
                    // than the character count when the text has non-ASCII characters.
                    string sParameters = "code=" + HttpUtility.UrlEncode(code) + "&client_id=" + HttpUtility.UrlEncode(clientId) + "&client_secret=" + HttpUtility.UrlEncode(clientSecret) + "&redirect_uri=" + HttpUtility.UrlEncode(redirectURI) + "&grant_type=authorization_code";
                    byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(sParameters);
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    objRequest.ContentLength = postBytes.Length;
                    Stream requestStream = objRequest.GetRequestStream();

                    requestStream.Write(postBytes, 0, postBytes.Length);
                    // The request stream is closed once the body is written, before GetResponse. A
                    // non-success reply from Google makes GetResponse throw WebException, which
                    // the inner catch handles.
                    requestStream.Close();

                    string sResponseString;
                    using (WebResponse objResponse = objRequest.GetResponse())
                    using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream()))
                    {
                        sResponseString = objReader.ReadToEnd();
                    }

                    GooglePlusAccessToken accessToken = JsonConvert.DeserializeObject<GooglePlusAccessToken>(sResponseString);
                    accessToken.Created_Time = DateTime.Now;

                    // The token is written to the install folder plus Tokens\Calendar\<mailbox
                    // id>\Google.Apis.Auth.OAuth2.Responses.TokenResponse-user. The install path
                    // is joined by plain concatenation, so it has to end with a backslash. A
                    // missing session id converts to 0, so that folder is named 0.
                    var tokenFolder = _appSetting.GetInstalfolderpath() + "Tokens\\Calendar\\" + Convert.ToInt32(Session["MailboxId"]).ToString();
                    try
                    {
                        // CreateDirectory does nothing when the folder already exists, and
                        // File.Create replaces any earlier token file for the same mailbox.
                        System.IO.Directory.CreateDirectory(tokenFolder);
                        var tokenFile = _appSetting.GetInstalfolderpath() + "Tokens\\Calendar\\" + Convert.ToInt32(Session["MailboxId"]).ToString() + "\\Google.Apis.Auth.OAuth2.Responses.TokenResponse-user";
                        using (FileStream fs = System.IO.File.Create(tokenFile))
                        {
                            using (StreamWriter sw = new StreamWriter(fs))
                            {
                                sw.WriteLine(sResponseString);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while writing is logged against the mailbox's domain and ends
                        // the flow before any service flag or mailbox record changes.
                        Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(mailboxObj.DomainId);
                        _errorLogBusinessLayer.Value.AddErrorLog("Token Error", mailboxObj.MailboxAddress, domain.DomainName, "Error occurred while saving Calendar token. Error Details: " + ex.Message);
                        TempData["CalendarSuccess"] = false;
                        return RedirectToAction("CCTGoogle");
                    }

                    // The record is reloaded by address and given the session's mailbox id before
                    // AddMailbox saves it.
                    mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                    mailboxObj.MailboxId = Convert.ToInt32(Session["Mailboxid"]);
                    // Each Google service flag already set on the mailbox is sent again to
                    // UpdateGoogleService with ServiceOAuth "True": ServiceId 1 for IsGCOAuth, 2
                    // for IsGCalOAuth and 3 for IsGTOAuth. The same GoogleServices object is
                    // reused, so only ServiceId changes between calls.
                    if (mailboxObj.IsGCOAuth)
                    {
                        gs.ServiceId = 1;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    if (mailboxObj.IsGCalOAuth)
                    {
                        gs.ServiceId = 2;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    if (mailboxObj.IsGTOAuth)
                    {
                        gs.ServiceId = 3;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    // This flow's own flag and service 2 are then set even if they were already
                    // true, so service 2 can be updated twice in one request.
                    mailboxObj.IsGCalOAuth = true;

                    gs.ServiceId = 2;
                    gs.ServiceOAuth = "True";
                    _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    // GetServiceCount decides the exit. Above 0, the mailbox is saved and the
                    // owner returns to CCTGoogle with CalendarSuccess. Otherwise the mailbox is
                    // saved, service 2 is set back to ServiceOAuth "False" through
                    // UpdateGoogleServiceOAuth, and the owner goes to AddTargetMailbox.
                    var count = _mailboxBusinessLayer.Value.GetServiceCount();
                    if (count > 0)
                    {
                        if (_mailboxBusinessLayer.Value.AddMailbox(mailboxObj))
                        {
                            TempData["CalendarSuccess"] = true;
                            return RedirectToAction("CCTGoogle");
                        }
                    }
                    else
                    {
                        if (_mailboxBusinessLayer.Value.AddMailbox(mailboxObj))
                        {
                            gs.ServiceOAuth = "False";
                            _mailboxBusinessLayer.Value.UpdateGoogleServiceOAuth(gs);
                            return RedirectToAction("AddTargetMailbox");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Network, JSON and save failures come here. GetDomain can throw in turn, and
                    // the outer catch then logs that as a configurations error.
                    Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(mailboxObj.DomainId);
                    _errorLogBusinessLayer.Value.AddErrorLog("Token Error", mailboxObj.MailboxAddress, domain.DomainName, "Error occurred while saving Calendar token. Error Details: " + ex.Message);
                    TempData["CalendarSuccess"] = false;
                    return RedirectToAction("CCTGoogle");
                }
            }
            catch (Exception ex)
            {
                // Logged without mailbox or domain, because at this point neither may have been
                // read.
                _errorLogBusinessLayer.Value.AddErrorLog("Configurations Error", "", "", "Error occurred while saving Contacts token. Error Details: " + ex.Message);
                TempData["CalendarSuccess"] = false;
                return RedirectToAction("CCTGoogle");
            }
            // Reached only when AddMailbox returns false on either branch, which gives an empty
            // response.
            return null;
        }

        /// <summary>
        /// Tasks callback: without a code query value it returns null, which is an empty response;
        /// with a code it runs TaskGetAccessToken.
        /// </summary>
        public ActionResult TaskAccessToken()
        {
            if (Request.QueryString["code"] != null)
                return TaskGetAccessToken();
            else
                return null;
        }

        /// <summary>
        /// Follows the same steps as CalGetAccessToken, but with the tasks client (entries 8, 9 and
        /// 10), the Tokens\Tasks folder, IsGTOAuth and ServiceId 3, reporting through TempData
        /// TaskSuccess. The token response is written to disk as returned, without being parsed
        /// first.
        /// </summary>
        public ActionResult TaskGetAccessToken()
        {
            try
            {
                GoogleServices gs = new GoogleServices();

                int googleConfigSectionId = 3;
                List<Config> lstConfig = _mailboxBusinessLayer.Value.GoogleCredentials(googleConfigSectionId);

                GoogleCredentials gcObj = new GoogleCredentials();
                gcObj.GoogleClientId = lstConfig[8].Value;
                gcObj.GoogleClientSecret = lstConfig[9].Value;
                gcObj.RedirectUri = lstConfig[10].Value;

                Mailbox mailboxObj = new Mailbox();
                mailboxObj.MailboxAddress = Session["MailboxAddress"].ToString();
                mailboxObj.DomainId = Convert.ToInt32(Session["DomainID"]);

                string code = Request.QueryString["code"];
                string clientId = gcObj.GoogleClientId;
                string clientSecret = gcObj.GoogleClientSecret;
                string redirectURI = gcObj.RedirectUri;

                try
                {
                    HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                    objRequest.Method = "POST";

                    string sParameters = "code=" + HttpUtility.UrlEncode(code) + "&client_id=" + HttpUtility.UrlEncode(clientId) + "&client_secret=" + HttpUtility.UrlEncode(clientSecret) + "&redirect_uri=" + HttpUtility.UrlEncode(redirectURI) + "&grant_type=authorization_code";
                    byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(sParameters);
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    objRequest.ContentLength = postBytes.Length;
                    Stream requestStream = objRequest.GetRequestStream();

                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();

                    string sResponseString;
                    using (WebResponse objResponse = objRequest.GetResponse())
                    using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream()))
                    {
                        sResponseString = objReader.ReadToEnd();
                    }

                    // Uses the same path rule as the calendar flow under Tokens\Tasks: the install
                    // path needs a trailing backslash, and a missing session mailbox id gives
                    // folder 0. An earlier token file for the mailbox is replaced.
                    var tokenFolder = _appSetting.GetInstalfolderpath() + "Tokens\\Tasks\\" + Convert.ToInt32(Session["MailboxId"]).ToString();
                    try
                    {
                        System.IO.Directory.CreateDirectory(tokenFolder);
                        var tokenFile = _appSetting.GetInstalfolderpath() + "Tokens\\Tasks\\" + Convert.ToInt32(Session["MailboxId"]).ToString() + "\\Google.Apis.Auth.OAuth2.Responses.TokenResponse-user";
                        using (FileStream fs = System.IO.File.Create(tokenFile))
                        {
                            using (StreamWriter sw = new StreamWriter(fs))
                            {
                                sw.WriteLine(sResponseString);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(mailboxObj.DomainId);
                        _errorLogBusinessLayer.Value.AddErrorLog("Token Error", mailboxObj.MailboxAddress, domain.DomainName, "Error occurred while saving Tasks token. Error Details: " + ex.Message);
                        TempData["TaskSuccess"] = false;
                        return RedirectToAction("CCTGoogle");
                    }

                    // The record is reloaded by address and given the session mailbox id, and the
                    // flags already on it decide which services are sent again below.
                    mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                    mailboxObj.MailboxId = Convert.ToInt32(Session["Mailboxid"]);
                    if (mailboxObj.IsGCOAuth)
                    {
                        gs.ServiceId = 1;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    if (mailboxObj.IsGCalOAuth)
                    {
                        gs.ServiceId = 2;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    if (mailboxObj.IsGTOAuth)
                    {
                        gs.ServiceId = 3;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    // Sets this flow's own flag and service 3 last, so service 3 is updated twice
                    // when IsGTOAuth was already true.
                    mailboxObj.IsGTOAuth = true;

                    gs.ServiceId = 3;
                    gs.ServiceOAuth = "True";
                    _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    // With a count of 0, service 3 is set back to ServiceOAuth "False" after the
                    // save, and the owner goes to AddTargetMailbox instead of CCTGoogle.
                    var count = _mailboxBusinessLayer.Value.GetServiceCount();
                    if (count > 0)
                    {
                        if (_mailboxBusinessLayer.Value.AddMailbox(mailboxObj))
                        {
                            TempData["TaskSuccess"] = true;
                            return RedirectToAction("CCTGoogle");
                        }
                    }
                    else
                    {
                        if (_mailboxBusinessLayer.Value.AddMailbox(mailboxObj))
                        {
                            gs.ServiceOAuth = "False";
                            _mailboxBusinessLayer.Value.UpdateGoogleServiceOAuth(gs);
                            return RedirectToAction("AddTargetMailbox");
                        }
                    }

                }
                catch (Exception ex)
                {
                    Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(mailboxObj.DomainId);
                    _errorLogBusinessLayer.Value.AddErrorLog("Token Error", mailboxObj.MailboxAddress, domain.DomainName, "Error occurred while saving Tasks token. Error Details: " + ex.Message);
                    TempData["TaskSuccess"] = false;
                    return RedirectToAction("CCTGoogle");
                }
            }
            catch (Exception ex)
            {
                _errorLogBusinessLayer.Value.AddErrorLog("Configurations Error", "", "", "Error occurred while saving Contacts token. Error Details: " + ex.Message);
                TempData["TaskSuccess"] = false;
                return RedirectToAction("CCTGoogle");
            }
            return null;
        }

        /// <summary>
        /// Contacts callback: without a code query value it returns null, which is an empty
        /// response; with a code it runs GetAccessToken.
        /// </summary>
        public ActionResult AccessToken()
        {
            if (Request.QueryString["code"] != null)
                return GetAccessToken();
            else
                return null;
        }

        /// <summary>
        /// Contacts version of the exchange: it uses entries 0, 1 and 3, IsGCOAuth and ServiceId 1.
        /// No token file is written; the response is parsed into GooglePlusAccessToken, stamped
        /// with the local time and passed to AddAccessToken with the mailbox.
        /// </summary>
        public ActionResult GetAccessToken()
        {
            try
            {
                GoogleServices gs = new GoogleServices();

                int googleConfigSectionId = 3;
                List<Config> lstConfig = _mailboxBusinessLayer.Value.GoogleCredentials(googleConfigSectionId);

                GoogleCredentials gcObj = new GoogleCredentials();
                gcObj.GoogleClientId = lstConfig[0].Value;
                gcObj.GoogleClientSecret = lstConfig[1].Value;
                gcObj.RedirectUri = lstConfig[3].Value;

                Mailbox mailboxObj = new Mailbox();
                mailboxObj.MailboxAddress = Session["MailboxAddress"].ToString();
                mailboxObj.DomainId = Convert.ToInt32(Session["DomainID"]);

                string code = Request.QueryString["code"];
                string clientId = gcObj.GoogleClientId;
                string clientSecret = gcObj.GoogleClientSecret;
                string redirectURI = gcObj.RedirectUri;

                try
                {
                    HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                    objRequest.Method = "POST";

                    string sParameters = "code=" + HttpUtility.UrlEncode(code) + "&client_id=" + HttpUtility.UrlEncode(clientId) + "&client_secret=" + HttpUtility.UrlEncode(clientSecret) + "&redirect_uri=" + HttpUtility.UrlEncode(redirectURI) + "&grant_type=authorization_code";
                    byte[] postBytes = System.Text.Encoding.UTF8.GetBytes(sParameters);
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    objRequest.ContentLength = postBytes.Length;
                    Stream requestStream = objRequest.GetRequestStream();

                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();

                    string sResponseString;
                    using (WebResponse objResponse = objRequest.GetResponse())
                    using (StreamReader objReader = new StreamReader(objResponse.GetResponseStream()))
                    {
                        sResponseString = objReader.ReadToEnd();
                    }

                    // Deserialization follows the JSON property names of the token reply. A reply
                    // that is not JSON throws here and is logged as a token error.
                    GooglePlusAccessToken accessToken = JsonConvert.DeserializeObject<GooglePlusAccessToken>(sResponseString);
                    accessToken.Created_Time = DateTime.Now;
                    mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                    mailboxObj.MailboxId = Convert.ToInt32(Session["Mailboxid"]);
                    if (mailboxObj.IsGCOAuth)
                    {
                        gs.ServiceId = 1;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    if (mailboxObj.IsGCalOAuth)
                    {
                        gs.ServiceId = 2;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    if (mailboxObj.IsGTOAuth)
                    {
                        gs.ServiceId = 3;
                        gs.ServiceOAuth = "True";
                        _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    }
                    // Sets the contacts flag and service 1 last; with a count of 0, service 1 is
                    // the one set back to "False" below.
                    mailboxObj.IsGCOAuth = true;

                    gs.ServiceId = 1;
                    gs.ServiceOAuth = "True";
                    _mailboxBusinessLayer.Value.UpdateGoogleService(gs);
                    var count = _mailboxBusinessLayer.Value.GetServiceCount();
                    if (count > 0)
                    {
                        // The && short-circuits, so AddAccessToken runs only after AddMailbox
                        // succeeds. A false from either call leads to the empty result at the end.
                        if (_mailboxBusinessLayer.Value.AddMailbox(mailboxObj) && _mailboxBusinessLayer.Value.AddAccessToken(mailboxObj, accessToken))
                        {
                            TempData["ContactsSuccess"] = true;
                            return RedirectToAction("CCTGoogle");
                        }
                    }
                    else
                    {
                        if (_mailboxBusinessLayer.Value.AddMailbox(mailboxObj) && _mailboxBusinessLayer.Value.AddAccessToken(mailboxObj, accessToken))
                        {
                            gs.ServiceOAuth = "False";
                            _mailboxBusinessLayer.Value.UpdateGoogleServiceOAuth(gs);
                            return RedirectToAction("AddTargetMailbox");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // This handler builds a new DomainBusinessLayer for the lookup instead of
                    // using _domainBusinessLayer.
                    DomainBusinessLayer domainBusinessLayerObj = new DomainBusinessLayer();
                    Migrator3.Models.Domain domain = domainBusinessLayerObj.GetDomain(mailboxObj.DomainId);
                    _errorLogBusinessLayer.Value.AddErrorLog("Token Error", mailboxObj.MailboxAddress, domain.DomainName, "Error occurred while saving Contacts token. Error Details: " + ex.Message);
                    TempData["ContactsSuccess"] = false;
                    return RedirectToAction("CCTGoogle");
                    
                }
            }
            catch (Exception ex)
            {
                _errorLogBusinessLayer.Value.AddErrorLog("Configurations Error", "", "", "Error occurred while saving Contacts token. Error Details: " + ex.Message);
                TempData["ContactsSuccess"] = false;
                return RedirectToAction("CCTGoogle");
            }
            return null;
        }

        /*Google Oauth Ends*/

        public ActionResult MailboxIndex()
        {
            // Owner landing page after the create, clear and update-source cases; missing mailbox
            // keys end the session through LogOut. The record is reloaded by address, and a
            // TargetMailbox value of "True" shows the message for a target that already exists.
            if (Session["MailboxAddress"] == null || Session["Mailboxid"] == null || Session["Domainid"] == null)
            {
                return RedirectToAction("LogOut");
            }
            else
            {
                ViewBag.SourceMailboxx = Session["MailboxAddress"].ToString();
                Migrator3.Models.Mailbox mailboxObj = new Mailbox();
                mailboxObj.MailboxAddress = Session["MailboxAddress"].ToString();
                mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                if (mailboxObj.TargetMailbox == "True")
                {
                    ViewData["Success"] = GetSuccessMsg("Mailbox-CreationAfter");
                }
                return View();
            }
        }

        /// <summary>
        /// Unlike the GET, a lost session here goes to Login rather than LogOut.
        /// </summary>
        [HttpPost]
        public ActionResult MailboxIndex(FormCollection form)
        {
            if (Session["MailboxAddress"] == null || Session["Mailboxid"] == null || Session["Domainid"] == null)
            {
                return RedirectToAction("Login");
            }
            else
            {
                ViewBag.SourceMailboxx = Session["MailboxAddress"].ToString();

                int domainId = Convert.ToInt32(Session["Domainid"]);
                int mailboxId = Convert.ToInt32(Session["Mailboxid"]);
                // Building MailAddress throws FormatException for a malformed stored address,
                // before the create call runs.
                MailAddress email = new MailAddress(Session["MailboxAddress"].ToString());
                string firstName = Request.Form["FirstName"];
                string lastName = Request.Form["LastName"];

                // FirstName and LastName are taken from the form as posted, and may be null when
                // the fields are absent. A successful creation is audited under the session
                // address; both outcomes redisplay the same view with a message.
                if (_mailboxBusinessLayer.Value.CreateTargetMailbox(domainId, mailboxId, firstName, lastName))
                {
                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                    {
                        Action = "Create Mailbox",
                        ActionBy = "application",
                        ActionOn = Session["MailboxAddress"].ToString(),
                        ActionDescription = "The Mailbox: " + Session["MailboxAddress"]?.ToString() + " created on target exchange by: application",
                        ActionType = "Mailbox",
                        ActionDateTime = System.DateTime.Now
                    });
                    ViewData["Success"] = GetSuccessMsg("MailboxCreation-success");
                    return View();
                }
                else
                {
                    ViewData["Error"] = GetErrorMsg("MailboxCreation-error");
                    return View();
                }

            }
        }

        /// <summary>
        /// Shows the outcome Login's UpdateSourceUpdateTarget case stored.
        /// </summary>
        public ActionResult MailboxUpdate()
        {
            if (Session["MailboxAddress"] == null || Session["Mailboxid"] == null || Session["Domainid"] == null)
            {
                return RedirectToAction("LogOut");
            }
            else
            {
                // Any value other than the exact text "true", including a missing key, shows the
                // error message. ViewData["Success"] holds the text "true" or "false", not a bool,
                // and both messages are read through GetSuccessMsg.
                ViewData["Success"] = (string)Session["UpdateMailbox"] == "true" ? "true" : "false";
                ViewData["Message"] = (string)Session["UpdateMailbox"] == "true" ? GetSuccessMsg("MailboxExchangePass-Update") : GetSuccessMsg("MailboxExchangePass-UpdateError");
                return View();

            }
        }

        /// <summary>
        /// There are two ways in. With a domain GUID in Id, the page is built from that domain and
        /// the email query value, with no session needed. Without Id, the mailbox session must
        /// exist.
        /// </summary>
        [HttpGet]
        public ActionResult OfficeMailboxIndex(string Id="", string email = "")
        {

            if (!string.IsNullOrEmpty(Id))
            {
                Mailbox mailboxObj = new Mailbox();
                Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomainByGuid(Id);
                ViewBag.SourceMailboxx = email;
                ViewBag.EnableTargetGlobalAdmin = domain.EnableTargetGlobalAdmin;
                // IsTargetOAuth goes into ViewBag only when the domain has a TargetServerAuthType,
                // so the view sees null otherwise.
                if (domain.TargetServerAuthType != null)
                {
                    ViewBag.IsTargetOAuth = domain.TargetServerAuthType;
                }
                ViewBag.DomainId = domain.DomainId;
                mailboxObj.MailboxAddress = email;
                mailboxObj.Office365MailboxAddress = "";
                mailboxObj.SourceServerOAuthType = domain.SourceServerAuthType;
                ViewData["Error"] = null;
                ViewData["Success"] = null;
                return View(mailboxObj);
            }
            else
            {
                if (Session["MailboxAddress"] == null || Session["Mailboxid"] == null || Session["Domainid"] == null)
                {
                    return RedirectToAction("LogOut");
                }
                else
                {
                    Migrator3.Models.Mailbox mailboxObj = new Mailbox();

                    // Session["Office365TargetMailbox"] must be present here; among the login
                    // cases, only "Office365" sets it. When it is empty, the source address is
                    // offered as the target address.
                    string Office365TargetMailbox = Session["Office365TargetMailbox"].ToString();
                    if (Office365TargetMailbox != "")
                    {
                        ViewBag.Office365TargetMailbox = Session["Office365TargetMailbox"];
                        mailboxObj.Office365MailboxAddress = Session["Office365TargetMailbox"].ToString();
                    }
                    else
                    {

                        ViewBag.Office365TargetMailbox = "";
                        mailboxObj.Office365MailboxAddress = Session["MailboxAddress"].ToString();
                    }
                    mailboxObj.MailboxAddress = Session["MailboxAddress"].ToString();
                    // Domain settings come from the session's domain id, and the view receives the
                    // same values as in the Id path.
                    Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32((Session["Domainid"])));
                    ViewBag.SourceMailboxx = Session["MailboxAddress"].ToString();
                    ViewBag.EnableTargetGlobalAdmin = domain.EnableTargetGlobalAdmin;
                    ViewBag.DomainId = domain.DomainId;

                    if (domain.TargetServerAuthType != null)
                    {
                        ViewBag.IsTargetOAuth = domain.TargetServerAuthType;
                    }

                    ViewData["Error"] = null;
                    ViewData["Success"] = null;
                    return View(mailboxObj);
                }

            }
        }

        /// <summary>
        /// Saves the target side of a mailbox in one of three ways chosen by the posted model: a
        /// target access token, a source domain posted as OAuth ("True"), or a target address and
        /// password verified for the domain. Each successful way sets TargetMailbox "True" and
        /// StateId 2 on the stored record.
        /// </summary>
        [HttpPost]
        public ActionResult OfficeMailboxIndex(Migrator3.Models.Mailbox mailbox2)
        {
            // The mailbox that the post names is given its target only by its owner, signed in here by password
            // or through the provider.
            var owner = (Session["MailboxAddress"] ?? Session["SignedInMailbox"])?.ToString();
            // The owner test applies only to the token and OAuth ways. A different address, or no
            // signed-in mailbox, ends the session through LogOut. The comparison ignores case, so
            // addresses that differ only in letter case match.
            if ((!string.IsNullOrWhiteSpace(mailbox2.TargetAccessToken) || mailbox2.SourceServerOAuthType == "True")
                && (owner == null || !string.Equals(mailbox2.MailboxAddress, owner, StringComparison.OrdinalIgnoreCase)))
            {
                return RedirectToAction("LogOut");
            }
            // Token way: the posted access token, refresh token and expiry are copied onto the
            // stored record as given, and the token creation time is set to the local time now.
            if (!string.IsNullOrWhiteSpace(mailbox2.TargetAccessToken))
            {
                ViewBag.SourceMailboxx = mailbox2.MailboxAddress;

                Mailbox mailboxObj2 = new Mailbox();
                mailboxObj2.MailboxAddress = mailbox2.MailboxAddress;
                mailboxObj2 = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj2);
                mailboxObj2.TargetMailbox = "True";
                mailboxObj2.Office365MailboxAddress = mailbox2.Office365MailboxAddress;
                mailboxObj2.TargetAccessToken = mailbox2.TargetAccessToken;
                mailboxObj2.TargetRefreshToken = mailbox2.TargetRefreshToken;
                mailboxObj2.TargetTokenExpireIn = mailbox2.TargetTokenExpireIn;
                mailboxObj2.TargetTokenCreatedTime = System.DateTime.Now;
                mailboxObj2.StateId = 2;

                _mailboxBusinessLayer.Value.UpdateMailbox(mailboxObj2);

                ViewData["Success"] = GetSuccessMsg("MailboxOffice365-update");
                ViewData["Error"] = null;

                return View();

            }
            else if (mailbox2.SourceServerOAuthType != null && mailbox2.SourceServerOAuthType == "True")
            {

                // OAuth way: a target address already on the stored record replaces the posted
                // one, so on a repeat setup only the password comes from the form.
                ViewBag.SourceMailboxx = mailbox2.MailboxAddress;
                Mailbox mailboxObj2 = new Mailbox();
                mailboxObj2.MailboxAddress = mailbox2.MailboxAddress.ToString();
                mailboxObj2 = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj2);
                Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(mailboxObj2.DomainId);
                if (mailboxObj2.Office365MailboxAddress != "")
                {
                    mailbox2.Office365MailboxAddress = mailboxObj2.Office365MailboxAddress;
                }
                try
                {
                    // A false from VerifyMailbox is turned into an exception. That way it, and any
                    // exception from GetMailbox or UpdateMailbox, reaches the same catch, which
                    // shows the sign-in error.
                    bool office365 = _mailboxBusinessLayer.Value.VerifyMailbox(mailbox2.Office365MailboxAddress, mailbox2.Office365MailboxPassword, mailboxObj2.DomainId, false);
                    if (!office365) throw new Exception();

                    Mailbox mailboxObj = new Mailbox();
                    mailboxObj.MailboxAddress = mailbox2.MailboxAddress.ToString();
                    mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                    mailboxObj.TargetMailbox = "True";
                    mailboxObj.Office365MailboxAddress = mailbox2.Office365MailboxAddress;
                    mailboxObj.Office365MailboxPassword = mailbox2.Office365MailboxPassword;
                    mailboxObj.StateId = 2;

                    _mailboxBusinessLayer.Value.UpdateMailbox(mailboxObj);

                    ViewData["Success"] = GetSuccessMsg("MailboxOffice365-update");
                    ViewData["Error"] = null;

                    return View();
                }
                catch
                {
                    // The form is shown again with the target address that was tried, or with the
                    // source address when that was empty; the password is not sent back.
                    Mailbox o365TargetMailboxObj = new Mailbox();
                    string Office365TargetMailbox = mailbox2.Office365MailboxAddress.ToString();
                    if (Office365TargetMailbox != "")
                    {
                        ViewBag.Office365TargetMailbox = mailbox2.Office365MailboxAddress;
                        o365TargetMailboxObj.Office365MailboxAddress = mailbox2.Office365MailboxAddress.ToString();
                    }
                    else
                    {
                        ViewBag.Office365TargetMailbox = "";
                        o365TargetMailboxObj.Office365MailboxAddress = mailbox2.MailboxAddress.ToString();
                    }
                    ViewBag.EnableTargetGlobalAdmin = domain.EnableTargetGlobalAdmin;
                    ViewData["Error"] = GetErrorMsg("InvalidMailbox-Login");
                    ViewData["Success"] = null;
                    return View(o365TargetMailboxObj);
                }

            }
            else
            {
                // Password way: it needs the mailbox session keys and works on the session's
                // mailbox rather than on the posted address.
                if (Session["MailboxAddress"] == null || Session["Mailboxid"] == null || Session["Domainid"] == null)
                {
                    return RedirectToAction("LogOut");
                }
                else
                {
                    ViewBag.SourceMailboxx = Session["MailboxAddress"].ToString();
                    Mailbox mailboxObj2 = new Mailbox();
                    mailboxObj2.MailboxAddress = Session["MailboxAddress"].ToString();
                    mailboxObj2 = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj2);
                    Migrator3.Models.Domain domain = _domainBusinessLayer.Value.GetDomain(mailboxObj2.DomainId);
                    // When the stored record already has a target address, the session copy set at
                    // Login replaces the posted one.
                    if (mailboxObj2.Office365MailboxAddress != "")
                    {
                        mailbox2.Office365MailboxAddress = Session["Office365TargetMailbox"].ToString();
                    }
                    try
                    {
                        // The posted password is checked against the target address for the stored
                        // domain; if the check fails, nothing is saved.
                        bool office365 = _mailboxBusinessLayer.Value.VerifyMailbox(mailbox2.Office365MailboxAddress, mailbox2.Office365MailboxPassword, mailboxObj2.DomainId, false);
                        if (!office365) throw new Exception();

                        Mailbox mailboxObj = new Mailbox();
                        mailboxObj.MailboxAddress = Session["MailboxAddress"].ToString();
                        mailboxObj = _mailboxBusinessLayer.Value.GetMailbox(mailboxObj);
                        mailboxObj.TargetMailbox = "True";
                        mailboxObj.Office365MailboxAddress = mailbox2.Office365MailboxAddress;
                        mailboxObj.Office365MailboxPassword = mailbox2.Office365MailboxPassword;
                        mailboxObj.StateId = 2;

                        _mailboxBusinessLayer.Value.UpdateMailbox(mailboxObj);

                        ViewData["Success"] = GetSuccessMsg("MailboxOffice365-update");
                        ViewData["Error"] = null;
                        return View();
                    }
                    catch
                    {
                        // The form is shown again with the session's target address, or with the
                        // source address when that is empty, along with the sign-in error.
                        Mailbox mailboxObj = new Mailbox();
                        string Office365TargetMailbox = Session["Office365TargetMailbox"].ToString();
                        if (Office365TargetMailbox != "")
                        {
                            ViewBag.Office365TargetMailbox = Session["Office365TargetMailbox"];
                            mailboxObj.Office365MailboxAddress = Session["Office365TargetMailbox"].ToString();
                        }
                        else
                        {

                            ViewBag.Office365TargetMailbox = "";
                            mailboxObj.Office365MailboxAddress = Session["MailboxAddress"].ToString();
                        }
                        ViewBag.EnableTargetGlobalAdmin = domain.EnableTargetGlobalAdmin;
                        ViewData["Error"] = GetErrorMsg("InvalidMailbox-Login");
                        ViewData["Success"] = null;
                        return View(mailboxObj);
                    }
                }
            }
        }

        #region New Design Starts Here
        /// <summary>
        /// FormsAuthentication.SignOut removes the forms cookie, and Session.Abandon discards all
        /// the keys both sign-in paths use. Login's GET then shows the form instead of redirecting.
        /// </summary>
        public ActionResult LogOut()
        {
            FormsAuthentication.SignOut();
            Session.Abandon();

            return RedirectToAction("Login", "Home");
        }
        /// <summary>
        /// Without both type and id, the view gets no message. Otherwise the "Invalid-domain" text
        /// is formatted with id in place of {0}, and type is only checked for presence. A message
        /// containing {1} or higher would make string.Format throw FormatException.
        /// </summary>
        [ValidatePermissions]
        public ActionResult InvalidRequest(string type, string id)
        {
            if (string.IsNullOrEmpty(type) ||  string.IsNullOrEmpty(id))
            {
                return View();
            }
            else
            {
                string msg = _messagesBusinessLayer.Value.GetErrorMessage("Invalid-domain");
                ViewBag.msg = string.Format(msg, id);

                return View();
            }
        }
        #endregion

        /// <summary>
        /// Looks up error text by key through the messages business layer; the keys used in this
        /// controller are passed through unchanged.
        /// </summary>
        private string GetErrorMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetErrorMessage(key);
        }

        /// <summary>
        /// Looks up success text by key; MailboxUpdate also takes its failure wording from this
        /// lookup.
        /// </summary>
        private string GetSuccessMsg(string key)
        {
            return _messagesBusinessLayer.Value.GetSuccessMessage(key);
        }
    }
}
