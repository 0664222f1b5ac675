/*
 * Serves the MVC pages and JSON endpoints for the mailboxes of one migration domain. It lists and
 * pages them, adds them one at a time or from an uploaded CSV, and records source and target
 * credentials or OAuth tokens. It also pauses, resumes, resets and deletes mailboxes and lets a
 * user inspect, retry or ignore failed emails. Each action reads and writes through business-layer
 * fields inherited from ControllerBase, reached via `.Value`, and most actions that change a
 * mailbox also write an audit entry carrying Session["UserName"]. Adding a mailbox is a chain of
 * redirects: AddMailBox stores it with StateId 1, then ValidateOnlineMailbox or
 * ValidateExchangeMailbox fills in the target side and sets StateId 2. Bulk uploads are saved to a
 * TempBulkFiles folder by ReadFile, and the Load and Save file actions find them again by the file
 * name carried in the redirect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Migrator3.Common;
using Migrator3.BusinessLayer;
using Migrator3.Models;
using Migrator3.Helpers;
using Microsoft.Exchange.WebServices.Data;
using Migrator3.Security;
using System.Net.Security;
using Mailbox = Migrator3.Models.Mailbox;

namespace Migrator3.Controllers
{
    /// <summary>
    /// The ValidatePermissions attribute on the class applies to every action below. Of the actions
    /// here, only ViewMailboxes and the two AddMailbox actions also check that a user who is not
    /// SuperAdmin holds permission on the requested domain id.
    /// </summary>
    [ValidatePermissions]
    public class MailboxController : ControllerBase
    {
        /// <summary>
        /// Renders the mailbox list page for domain `id`. The page only carries the counts, paging
        /// values and stats; the table rows are fetched afterwards by the client from LoadMailbox
        /// through ViewBag.url. The three success flags arrive as query strings, so only the exact
        /// text "True" turns them on. Redirects elsewhere pass `bulkSuccess = true`, which becomes
        /// "True" in the URL and binds to `bulksuccess` because binding ignores case.
        /// </summary>
        public ActionResult ViewMailboxes(string id,string selectedState,string search,int? page,int? pageSize,string bulksuccess,string VerEmailSuccess,string mailboxsucces)
        {
            // This first block covers only the authorization checks. A non-numeric id makes
            // Convert.ToInt32 throw, and that failure sends the user home rather than to the
            // InvalidRequest page used below.
            try
            {
                if (id == null)
                {
                    return RedirectToAction("Index", "Home");
                }

                // A missing Session["RoleId"] converts to 0, so that user is treated as not
                // SuperAdmin and must pass the per-domain permission check. A missing UserId also
                // becomes 0 in that check.
                if (Convert.ToInt32(Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
                {
                    if (!_domainPermissionBusinessLayer.Value.CheckPermission(Convert.ToInt32(id), Convert.ToInt32(Session["UserId"])))
                    {
                        return RedirectToAction("Index", "Home");
                    }
                }
            }
            catch (Exception)
            {
                return RedirectToAction("Index", "Home");
            }
            // Any failure after authorization, for example a failed stats lookup, lands on
            // InvalidRequest with type "Domain" and the id, not on the home page.
            try
            {
                if (bulksuccess == "True")
                {
                    ViewData["BulkSuccess"] = true;
                }
                if (VerEmailSuccess == "True")
                {
                    ViewData["VerEmailSuccess"] = true;
                }
                if (mailboxsucces == "True")
                {
                    ViewData["mailboxsucces"] = true;
                }
                // The domain row supplies the name, the 365 flag and the global-admin flags shown
                // on the page. A null row means the id matches no domain.
                var domain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
                if (domain == null)
                {
                    return RedirectToAction("Index", "Home");
                }
                // The client calls this URL, adding state, search and paging values, to load the
                // rows shown by LoadMailbox.
                ViewBag.url = "/Mailbox/LoadMailbox/" + id;
                ViewBag.Is365 = domain.Is360;
                ViewBag.DomainName = domain.DomainName;
                ViewBag.state = selectedState;
                ViewBag.search = search;
                // Without a page size the list defaults to 10 rows. The same value feeds both the
                // count query and the page total.
                pageSize = pageSize ?? 10;
                ViewBag.pageSize = pageSize;
                // A null or empty state filter becomes 0. A non-numeric value throws and is caught
                // by the block below.
                var state = !string.IsNullOrEmpty(selectedState) ? Convert.ToInt32(selectedState) : 0;
                // A null `page` passes through Convert.ToInt32 as 0. The count depends on the same
                // search, domain and state filters that LoadMailbox later applies to the rows.
                var recordCount = _mailboxBusinessLayer.Value.GetMailboxCount(search, Convert.ToInt32(id),
                    state, Convert.ToInt32(page), Convert.ToInt32(pageSize));
                ViewBag.totalRecords = recordCount;
                // Pages are rounded up so that a partial last page still counts. For example, 23
                // records with a page size of 10 gives 2.3, which becomes 3 pages, and 0 records
                // gives 0 pages. A page size of 0 throws on division and ends in the
                // InvalidRequest redirect.
                ViewBag.totalPages = (int)Math.Ceiling(decimal.Divide(recordCount, Convert.ToInt32(pageSize)));
                // The server-rendered page always starts on page 1; later pages come only from
                // LoadMailbox.
                ViewBag.curPage = 1;
                // Builds the four stats series for the domain, which costs thirty daily stats
                // lookups plus one all-time lookup on every page load.
                var billingStatsReport = GetDomainStats(id);
                ViewBag.StatsReports = billingStatsReport.BillingStatsReport;
                // Index 0 is the "Total Data" series. It is the only one whose
                // TotalDataTransferred and TotalEmailsTransferred are filled, with the all-time
                // totals, so GetDomainStats must keep adding it first.
                ViewBag.TotalDataTransferred = billingStatsReport.BillingStatsReport[0].TotalDataTransferred;
                ViewBag.TotalEmailsTransferred = billingStatsReport.BillingStatsReport[0].TotalEmailsTransferred;
                // These flags tell the view whether the domain uses a global admin account on the
                // source or target side.
                ViewBag.SourceEWSAdminEnabled = domain.EnableSourceGlobalAdmin;
                ViewBag.TargetEWSAdminEnabled = domain.EnableTargetGlobalAdmin;
                return View();
            }
            catch (Exception)
            {
                return RedirectToAction("InvalidRequest", "Home", new { type = "Domain", id });
            }
        }

        /// <summary>
        /// JSON source for the mailbox table. It applies the same filters as the count in
        /// ViewMailboxes and then rewrites state names for display.
        /// </summary>
        [HttpGet]
        public JsonResult LoadMailbox(string id, string state, string search, int page, int pageSize)
        {
            // Unlike ViewMailboxes, nothing here catches failures, so a non-numeric id or state
            // throws out of the action.
            var domainId = Convert.ToInt32(id);
            var selectedState = !string.IsNullOrEmpty(state) ? Convert.ToInt32(state) : 0;
            // An empty search string is sent to the business layer as null rather than "".
            var searchText = string.IsNullOrEmpty(search) ? null : search;
            ViewBag.page = page;
            var domain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
            var mailboxes = _mailboxBusinessLayer.Value.ListMailbox(searchText, domainId, selectedState, page,
                pageSize).ToList();
            // Display relabelling happens after the query, so filtering still uses the stored
            // state names. A "Migrated" mailbox shows as "Syncing". Any mailbox with IsStop "True"
            // shows as "Paused" whatever its state, because that check runs second. For example, a
            // Migrated and stopped mailbox ends up as "Paused".
            foreach (var item in mailboxes)
            {
                if (item.StateName == "Migrated")
                    item.StateName = "Syncing";
                if (item.IsStop == "True")
                    item.StateName = "Paused";
            }
            ViewBag.curPage = page;
            return Json(mailboxes, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds four series: per-day data and email counts for the last six days, and the same
        /// two for the last thirty days. The first series also carries the all-time totals. Each
        /// day costs one GetDomainStats call, and every series point is labelled with the StatsDate
        /// returned for that day rather than with the date that was asked for.
        /// </summary>
        private BillingStatsReportModel GetDomainStats(string id)
        {
            var billingStatsReports = new BillingStatsReportModel();
            var totalDataTransfer = new StatsReports
            {
                ResourceName = "Total Data"
            };
            var totalEmailsTransfer = new StatsReports
            {
                ResourceName = "Total Emails"
            };
            var thirtyDayDataTransfer = new StatsReports
            {
                ResourceName = "Total Data 30"
            };
            var thirtyDayEmailsTransfer = new StatsReports
            {
                ResourceName = "Total Emails 30"
            };
            var domainId = Convert.ToInt32(id);
            // The starting point is thirty days back and is moved forward before each query. So i
            // = 0 asks for now minus 29 days and i = 29 asks for the current moment, which keeps
            // today in the series and leaves the starting day out.
            var dt = DateTime.Now.AddDays(-30);
            for (var i = 0; i < 30; i++)
            {
                dt = dt.AddDays(1);
                var dayStats = _domainBusinessLayer.Value.GetDomainStats(domainId, dt);
                // Only i = 24 to 29, six iterations, feed the short series. With the dating above,
                // these are today and the five days before it.
                if (i > 23)
                {
                    totalDataTransfer.StatsModel.Add(new Stats
                    {
                        Amount = dayStats.TransferredSize,
                        DateText = dayStats.StatsDate.ToShortDateString()
                    });
                    totalEmailsTransfer.StatsModel.Add(new Stats
                    {
                        Amount = dayStats.TransferredEmails,
                        DateText = dayStats.StatsDate.ToShortDateString()
                    });
                }
                // Every iteration feeds the thirty-day series, so each of them holds exactly
                // thirty points in date order.
                thirtyDayDataTransfer.StatsModel.Add(new Stats
                {
                    Amount = dayStats.TransferredSize,
                    DateText = dayStats.StatsDate.ToShortDateString()
                });
                thirtyDayEmailsTransfer.StatsModel.Add(new Stats
                {
                    Amount = dayStats.TransferredEmails,
                    DateText = dayStats.StatsDate.ToShortDateString()
                });
            }
            // A null date asks for totals that are not limited to one day. These totals are stored
            // only on the first series, which is why ViewMailboxes reads index 0.
            var totalTransfer = _domainBusinessLayer.Value.GetDomainStats(domainId, null);
            totalDataTransfer.TotalDataTransferred = totalTransfer.TransferredSize;
            totalDataTransfer.TotalEmailsTransferred = totalTransfer.TransferredEmails;
            // The order of these four adds sets the list indexes the views and ViewMailboxes
            // depend on.
            billingStatsReports.BillingStatsReport.Add(totalDataTransfer);
            billingStatsReports.BillingStatsReport.Add(totalEmailsTransfer);
            billingStatsReports.BillingStatsReport.Add(thirtyDayDataTransfer);
            billingStatsReports.BillingStatsReport.Add(thirtyDayEmailsTransfer);
            return billingStatsReports;
        }

        /// <summary>
        /// AJAX endpoint that records the source side of an existing mailbox, looked up by
        /// vMailboxAddress. If a source access token is posted, the tokens and the posted password
        /// are stored without checking any credentials. Otherwise the address and password must
        /// pass VerifyMailbox with the source flag (true). The response is either `status: true` or
        /// `status` holding an error message string, so the caller has to tell a boolean from a
        /// string.
        /// </summary>
        [HttpPost]
        public JsonResult VerifySourceMailbox(MailboxViewModel viewMailbox)
        {
            var mailbox = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox
            {
                MailboxAddress = viewMailbox.OnlineMailboxViewModel.vMailboxAddress
            });
            // The token test reads the bound Mailbox part of the view model, while the address and
            // password come from OnlineMailboxViewModel. Both parts must be bound or this line
            // throws.
            if (!string.IsNullOrWhiteSpace(viewMailbox.Mailbox.access_token))
            {
                mailbox.MailboxPassword = viewMailbox.OnlineMailboxViewModel.vMailboxPassword;
                mailbox.access_token = viewMailbox.Mailbox.access_token;
                mailbox.refresh_token = viewMailbox.Mailbox.refresh_token;
                mailbox.expires_in = viewMailbox.Mailbox.expires_in;
                // Stamps the moment the token pair was stored, next to its expires_in value.
                mailbox.Created_Time = DateTime.Now;
                // StateId moves to 2 only when the target side is already complete, meaning it has
                // a target address plus either a target password or a target token. Otherwise the
                // stored state is left as loaded.
                if (!string.IsNullOrWhiteSpace(mailbox.Office365MailboxAddress))
                {
                    if (!string.IsNullOrWhiteSpace(mailbox.Office365MailboxPassword) ||
                        !string.IsNullOrWhiteSpace(mailbox.TargetAccessToken))
                    {
                        mailbox.StateId = 2;
                    }
                }

                var result = _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
                return Json(new { status = true }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // The last argument true selects source verification, as AddMailBox does.
                // VerifyTargetMailbox passes false for the target side.
                if (_mailboxBusinessLayer.Value.VerifyMailbox(viewMailbox.OnlineMailboxViewModel.vMailboxAddress,
                    viewMailbox.OnlineMailboxViewModel.vMailboxPassword, mailbox.DomainId, true))
                {
                    // The password is stored only after it has verified. On this path the stored
                    // source tokens are left untouched.
                    mailbox.MailboxPassword = viewMailbox.OnlineMailboxViewModel.vMailboxPassword;
                    if (!string.IsNullOrWhiteSpace(mailbox.Office365MailboxAddress))
                    {
                        if (!string.IsNullOrWhiteSpace(mailbox.Office365MailboxPassword) ||
                            !string.IsNullOrWhiteSpace(mailbox.TargetAccessToken))
                        {
                            mailbox.StateId = 2;
                        }
                    }

                    var result = _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
                    return Json(new { status = true }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    // A failed login returns the configured "InvalidMailbox-Login" text in
                    // `status` instead of false.
                    var errormsg = GetErrorMsg("InvalidMailbox-Login");
                    return Json(new { status = errormsg }, JsonRequestBehavior.AllowGet);
                }
            }
        }

        /// <summary>
        /// Resends the notification email for an address. The guid is forwarded only when IsAuth is
        /// exactly "True", which mirrors AddMailBox passing the domain GUID only when
        /// SourceServerAuthType is "True". In every other case an empty string is sent. The JSON
        /// `status` is the send result.
        /// </summary>
        public JsonResult SendUnverifiedEmail(string mailboxAddress, string guid = "", string IsAuth = "")
        {
            var result = false;
            if (!string.IsNullOrWhiteSpace(IsAuth) && IsAuth == "True")
            {
                result = _mailboxBusinessLayer.Value.SendEmailNotification(mailboxAddress, guid);
            }
            else
            {
                result = _mailboxBusinessLayer.Value.SendEmailNotification(mailboxAddress, "");
            }
            return Json(new { status = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// AJAX endpoint that records the target side of a mailbox found by its source address.
        /// Both success paths set TargetMailbox and SendNotification to "True" and StateId to 2
        /// whatever state the source side is in. The token path skips credential checks; the
        /// password path requires VerifyMailbox with the target flag (false).
        /// </summary>
        [HttpPost]
        public JsonResult VerifyTargetMailbox(MailboxViewModel viewMailbox)
        {
            var mailbox = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox
            {
                MailboxAddress = viewMailbox.OnlineMailboxViewModel.vMailboxAddress
            });
            if (!string.IsNullOrWhiteSpace(viewMailbox.Mailbox.TargetAccessToken))
            {
                // The posted target address and password are stored next to the tokens, even
                // though only the tokens were supplied as proof.
                mailbox.Office365MailboxAddress = viewMailbox.OnlineMailboxViewModel.vTargetMailboxAddress;
                mailbox.Office365MailboxPassword = viewMailbox.OnlineMailboxViewModel.vTargetMailboxPassword;
                mailbox.TargetAccessToken = viewMailbox.Mailbox.TargetAccessToken;
                mailbox.TargetRefreshToken = viewMailbox.Mailbox.TargetRefreshToken;
                mailbox.TargetTokenExpireIn = viewMailbox.Mailbox.TargetTokenExpireIn;
                // Marks when the target token pair was stored, next to TargetTokenExpireIn.
                mailbox.TargetTokenCreatedTime = DateTime.Now;
                mailbox.TargetMailbox = "True";
                mailbox.SendNotification = "True";
                mailbox.StateId = 2;
                var result = _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
                return Json(new { status = true }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                // The target credentials are checked against the domain stored on the mailbox, not
                // against a domain id from the request.
                if (_mailboxBusinessLayer.Value.VerifyMailbox(viewMailbox.OnlineMailboxViewModel.vTargetMailboxAddress,
                    viewMailbox.OnlineMailboxViewModel.vTargetMailboxPassword, mailbox.DomainId, false))
                {
                    mailbox.Office365MailboxAddress = viewMailbox.OnlineMailboxViewModel.vTargetMailboxAddress;
                    mailbox.Office365MailboxPassword = viewMailbox.OnlineMailboxViewModel.vTargetMailboxPassword;
                    mailbox.TargetMailbox = "True";
                    mailbox.SendNotification = "True";
                    mailbox.StateId = 2;
                    var result = _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
                    return Json(new { status = true }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    var errormsg = GetErrorMsg("InvalidMailbox-Login");
                    return Json(new { status = errormsg }, JsonRequestBehavior.AllowGet);
                }
            }
        }

        /// <summary>
        /// Shows the single-mailbox form and the bulk-upload help for domain `id`. The checks run
        /// in order: id present, permission, domain exists, domain not in state 9, server settings
        /// complete, license room left. ErrorReason "False" is the view's sign that there is no
        /// error. This action also receives the error redirects from ReadFile.
        /// </summary>
        [HttpGet]
        public ActionResult AddMailbox(string id, string error)
        {
            try
            {
                var viewMailbox = new MailboxViewModel
                {
                    ErrorReason = "False"
                };
                if (id == null)
                {
                    return RedirectToAction("Index", "Home");
                }

                if (Convert.ToInt32(Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
                {
                    if (!_domainPermissionBusinessLayer.Value.CheckPermission(Convert.ToInt32(id), Convert.ToInt32(Session["UserId"])))
                    {
                        return RedirectToAction("Index", "Home");
                    }
                }
                var domain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
                if (domain == null)
                {
                    return RedirectToAction("InvalidRequest", "Home", new { type = "Domain", id });
                }
                // The help text key depends on whether the domain is a 365 one, so the upload
                // instructions match the CSV layout that OfficeMailboxFile or ExchangeMailboxFile
                // will parse.
                viewMailbox.Help = GetSuccessMsg(domain.Is360
                    ? "OfficeBulkFile-Help"
                    : "ExchangeBulkFile-Help");
                viewMailbox.Is360 = domain.Is360;
                viewMailbox.DomainDetail = domain;
                // Domains in state 9 cannot take new mailboxes; the user is sent home.
                if (domain.StateId == 9)
                {
                    return RedirectToAction("Index", "Home");
                }
                // A mailbox can only be added once both ends of the domain are configured: source
                // and target servers for IMAP, source and target EWS URLs for EWS. Otherwise the
                // user is sent to EditDomainConfig with error=AddMailbox.
                switch (domain.MigrationType)
                {
                    case MigrationType.IMAP:
                        if (string.IsNullOrEmpty(domain.SourceServer) || string.IsNullOrEmpty(domain.TargetServer))
                        {
                            return RedirectToAction("EditDomainConfig", "Domain", new { error = "AddMailbox", Id = id });
                        }
                        break;
                    case MigrationType.EWS:
                        if (string.IsNullOrEmpty(domain.SourceEWSurl) || string.IsNullOrEmpty(domain.TargetEWSurl))
                        {
                            return RedirectToAction("EditDomainConfig", "Domain", new { error = "AddMailbox", Id = id });
                        }
                        break;
                    default:
                        // Any other migration type throws, and the catch below turns that into a
                        // redirect home.
                        throw new ArgumentOutOfRangeException();
                }
                // The licensing object is checked against the server GUID. Its MigrationUsers
                // value is then compared with Count(), which is called without a domain id. For
                // example, a cap of 50 with 50 mailboxes stored gives 50 <= 50, so the form shows
                // the license-limit message with ErrorReason "NoLicense".
                var l = new ElvoTra.Licensing();
                var status = l.CheckLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
                if ((l.MigrationUsers) <= _mailboxBusinessLayer.Value.Count())
                {
                    viewMailbox.ErrorMessage = GetErrorMsg("LicenseLimit-Exceed");
                    viewMailbox.ErrorReason = "NoLicense";
                }

                // When `error` is set, usually by a ReadFile redirect, it replaces ErrorReason.
                // The message shown is still the license-limit text, so the specific reason
                // travels only in ErrorReason.
                if (string.IsNullOrEmpty(error)) return View(viewMailbox);
                viewMailbox.ErrorReason = error;
                viewMailbox.ErrorMessage = GetErrorMsg("LicenseLimit-Exceed");
                return View(viewMailbox);
            }
            catch (Exception)
            {
                return RedirectToAction("Index", "Home");
            }
        }

        /// <summary>
        /// Handles the form post for /Mailbox/AddMailbox. Action names match without regard to
        /// case, so the GET and POST actions share a URL and are told apart by their verb
        /// attributes. The form is re-checked exactly as on GET (id, permission, domain, license)
        /// before the address is checked for duplicates. Every failure re-renders the view with a
        /// fresh model, so the user's posted values are not sent back.
        /// </summary>
        [HttpPost]
        public ActionResult AddMailBox(string id, MailboxViewModel m)
        {
            try
            {
                var viewMailbox = new MailboxViewModel
                {
                    ErrorReason = "False"
                };
                if (id == null)
                {
                    return RedirectToAction("Index", "Home");
                }

                if (Convert.ToInt32(Session["RoleId"]) != (int)UserRoleType.SuperAdmin)
                {
                    if (!_domainPermissionBusinessLayer.Value.CheckPermission(Convert.ToInt32(id), Convert.ToInt32(Session["UserId"])))
                    {
                        return RedirectToAction("Index", "Home");
                    }
                }
                var domain = _domainBusinessLayer.Value.GetDomain(Convert.ToInt32(id));
                if (domain == null)
                {
                    return RedirectToAction("InvalidRequest", "Home", new { type = "Domain", id });
                }
                viewMailbox.DomainDetail = domain;
                viewMailbox.Help = GetSuccessMsg(domain.Is360
                    ? "OfficeBulkFile-Help"
                    : "ExchangeBulkFile-Help");
                viewMailbox.Is360 = domain.Is360;
                var l = new ElvoTra.Licensing();
                var status = l.CheckLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
                // Unlike the GET action, reaching the license cap here stops the add and returns
                // the form at once.
                if ((l.MigrationUsers) <= _mailboxBusinessLayer.Value.Count())
                {
                    viewMailbox.ErrorMessage = GetErrorMsg("LicenseLimit-Exceed");
                    viewMailbox.ErrorReason = "NoLicense";
                    return View(viewMailbox);
                }

                // A mailbox address that already exists is rejected. The reason text is put in
                // ErrorReason for the view.
                if (_mailboxBusinessLayer.Value.CheckExistance(m.Mailbox.MailboxAddress))
                {
                    viewMailbox.ErrorReason = GetErrorMsg("MailboxAddress-AlreadyExist");
                    return View(viewMailbox);
                }

                // New mailboxes start in StateId 1. The later target validation steps move them to
                // 2.
                var mailbox = new Mailbox
                {
                    MailboxAddress = m.Mailbox.MailboxAddress,
                    DomainId = Convert.ToInt32(id),
                    MailboxPassword = m.Mailbox.MailboxPassword,
                    StateId = 1
                };
                // The address is stored in lower case. It is also kept in Session with the domain
                // id as a string for the steps that follow.
                mailbox.MailboxAddress = mailbox.MailboxAddress.ToLower();
                Session["MailboxAddress"] = mailbox.MailboxAddress;
                Session["DomainID"] = mailbox.DomainId.ToString();
                // This path verifies the source login. It runs when a password was posted, or when
                // the domain uses a source global admin, in which case the password may be empty.
                // On success the mailbox is added with SendNotification "False" and the user is
                // sent to the target step. If AddMailbox then returns false, control falls through
                // to the notification path below, which calls AddMailbox a second time.
                if (!string.IsNullOrEmpty(mailbox.MailboxPassword) || domain.EnableSourceGlobalAdmin)
                {
                    var result =
                        _mailboxBusinessLayer.Value.VerifyMailbox(mailbox.MailboxAddress, mailbox.MailboxPassword,
                            domain.DomainId, true);
                    if (result)
                    {
                        mailbox.SendNotification = "False";
                        var mailboxAdded = _mailboxBusinessLayer.Value.AddMailbox(mailbox);
                        if (mailboxAdded)
                        {
                            _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                            {
                                Action = "Add Mailbox",
                                ActionBy = Session["UserName"].ToString(),
                                ActionOn = mailbox.MailboxAddress,
                                ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " of Domain: " +
                                                    domain.DomainName + " is added for Migration by " +
                                                    Session["UserName"],
                                ActionType = "Mailbox",
                                ActionDateTime = DateTime.Now
                            });
                            // A 365 domain goes to ValidateOnlineMailbox with the address and
                            // domain id in the query. Other domains go to ValidateExchangeMailbox,
                            // which reads the address from TempData.
                            if (domain.Is360)
                            {
                                return RedirectToAction("ValidateOnlineMailbox",
                                    new { Address = mailbox.MailboxAddress, domainId = mailbox.DomainId });
                            }

                            // TempData outlives this redirect, so the next request can read the
                            // address even if the query string is changed.
                            TempData["targetExchangeAddress"] = mailbox.MailboxAddress;
                            return RedirectToAction("ValidateExchangeMailbox",
                                new { Address = mailbox.MailboxAddress });
                        }
                    }
                    else
                    {
                        viewMailbox.ErrorReason = GetErrorMsg("InvalidMailbox-Login");
                        return View(viewMailbox);
                    }
                }

                // Without a password or global admin, the mailbox is added unverified and a
                // notification email goes to its address. The domain GUID is included only when
                // SourceServerAuthType is "True". SendNotification keeps the send result as the
                // text "True" or "False", which bool.Parse reads back below.
                if (domain.SourceServerAuthType == "True")
                {
                    mailbox.SendNotification =
                        _mailboxBusinessLayer.Value.SendEmailNotification(mailbox.MailboxAddress,
                            domain.DomainGuid) ? "True" : "False";
                }
                else
                {
                    mailbox.SendNotification =
                        _mailboxBusinessLayer.Value.SendEmailNotification(mailbox.MailboxAddress,
                            "") ? "True" : "False";
                }

                var added = _mailboxBusinessLayer.Value.AddMailbox(mailbox);
                // Added and emailed: write the audit entry and return to the list with the success
                // banner.
                if (added && bool.Parse(mailbox.SendNotification))
                {
                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                    {
                        Action = "Add Mailbox",
                        ActionBy = Session["UserName"].ToString(),
                        ActionOn = mailbox.MailboxAddress,
                        ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " of Domain: " +
                                            domain.DomainName + " is added for Migration by " + Session["UserName"],
                        ActionType = "Mailbox",
                        ActionDateTime = DateTime.Now
                    });
                    return RedirectToAction("ViewMailboxes", "Mailbox", new { id = mailbox.DomainId, bulkSuccess = true });
                }

                // At this point added and sent are not both true, so this returns the form exactly
                // when the insert failed. A mailbox that was added but whose email failed still
                // gets the audit entry and the redirect below.
                if (!added || bool.Parse(mailbox.SendNotification))
                {
                    return View(viewMailbox);
                }

                _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                {
                    Action = "Add Mailbox",
                    ActionBy = Session["UserName"].ToString(),
                    ActionOn = mailbox.MailboxAddress,
                    ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " of Domain: " +
                                        domain.DomainName + " is added for Migration by " + Session["UserName"],
                    ActionType = "Mailbox",
                    ActionDateTime = DateTime.Now
                });
                return RedirectToAction("ViewMailboxes", "Mailbox", new { id = mailbox.DomainId, bulkSuccess = true });
            }
            catch (Exception)
            {
                // Any exception in the flow, including a null Session["UserName"] during auditing,
                // sends the user home. A mailbox stored before the failure stays stored.
                return RedirectToAction("Index", "Home");
            }
        }

        /// <summary>
        /// Shows the form that asks for the first and last name used to create the target Exchange
        /// mailbox. The address from TempData, set by AddMailBox, wins over the query value. Keep
        /// leaves it in TempData so the POST below can read it again.
        /// </summary>
        [HttpGet]
        public ActionResult ValidateExchangeMailbox(string address)
        {
            var adress = TempData.ContainsKey("targetExchangeAddress") ? TempData["targetExchangeAddress"].ToString() : address;
            ViewBag.sourceMailbox = adress;
            TempData.Keep("targetExchangeAddress");
            ViewBag.error = "False";
            Mailbox m = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox
            {
                MailboxAddress = adress
            });

            return View();
        }

        /// <summary>
        /// With no verb attribute, this overload handles requests that are not GET, because MVC
        /// prefers the [HttpGet] overload for GETs. It asks the business layer to create the target
        /// mailbox for the stored mailbox. On success it marks the target done, sets StateId 2 and
        /// audits the change with ActionBy "application". On failure it shows the
        /// "Mailbox-Creation" message.
        /// </summary>
        public ActionResult ValidateExchangeMailbox(MailboxVerification Name, string address)
        {
            var adress = TempData.ContainsKey("targetExchangeAddress") ? TempData["targetExchangeAddress"].ToString() : address;
            ViewBag.sourceMailbox = adress;
            ViewBag.error = "False";
            var m = new Mailbox
            {
                MailboxAddress = adress
            };
            // The lookup is by address, and the resulting DomainId and MailboxId are what
            // CreateTargetMailbox works on. An address that is in neither TempData nor the query
            // leaves nothing to look up.
            m = _mailboxBusinessLayer.Value.GetMailbox(m);
            if (_mailboxBusinessLayer.Value.CreateTargetMailbox(m.DomainId, m.MailboxId, Name.FirstName, Name.LastName))
            {
                m.TargetMailbox = "True";
                m.SendNotification = "True";
                m.StateId = 2;
                _mailboxBusinessLayer.Value.UpdateMailbox(m);
                _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs()
                {
                    Action = "Create Mailbox",
                    ActionBy = "application",
                    ActionOn = m.MailboxAddress,
                    ActionDescription = "The Mailbox: " + m.MailboxAddress + " created on target exchange by: application",
                    ActionType = "Mailbox",
                    ActionDateTime = DateTime.Now
                });

                return RedirectToAction("ViewMailboxes", "Mailbox", new { id = m.DomainId, bulkSuccess = true });
            }
            else
            {
                ViewBag.error = GetErrorMsg("Mailbox-Creation");
                return View();
            }
        }

        /// <summary>
        /// Shows the target step for a 365 domain. Stored secrets are never sent to the view: each
        /// one that has a value is replaced by "*******", and an empty one passes through as it is,
        /// so the view can only tell which credentials exist. The target address defaults to the
        /// source address until one has been stored.
        /// </summary>
        [HttpGet]
        public ActionResult ValidateOnlineMailbox(string Address, int domainId)
        {
            var mailbox = new Mailbox
            {
                MailboxAddress = Address
            };
            mailbox = _mailboxBusinessLayer.Value.GetMailbox(mailbox);
            MailboxViewModel model = new MailboxViewModel();
            model.ErrorReason = "False";
            model.DomainDetail = _domainBusinessLayer.Value.GetDomain(domainId);
            model.SourceMailboxAddress = mailbox.MailboxAddress;

            model.OnlineMailboxViewModel = new OnlineMailboxViewModel
            {
                vMailboxAddress = mailbox.MailboxAddress,
                vMailboxPassword = string.IsNullOrEmpty(mailbox.MailboxPassword) ? mailbox.MailboxPassword : "*******",
                vTargetMailboxAddress = string.IsNullOrEmpty(mailbox.Office365MailboxAddress)
                    ? mailbox.MailboxAddress
                    : mailbox.Office365MailboxAddress,
                vTargetMailboxPassword = string.IsNullOrEmpty(mailbox.Office365MailboxPassword)
                    ? mailbox.Office365MailboxPassword
                    : "*******",
                vSourceToken = string.IsNullOrEmpty(mailbox.access_token) ? mailbox.access_token : "*******",
                vTargetToken = string.IsNullOrEmpty(mailbox.TargetAccessToken) ? mailbox.TargetAccessToken : "*******"
            };
            return View(model);
        }

        /// <summary>
        /// Saves the target side for a 365 domain. If the form carries either a source or a target
        /// access token, all six token fields are copied from the form, including empty ones, and
        /// the stored target password is cleared. Otherwise the target address and password must
        /// pass VerifyMailbox with the target flag (false). Both success paths set TargetMailbox
        /// and SendNotification to "True" and StateId 2, then audit and redirect. A failed update
        /// or a failed login re-renders with ViewBag.error.
        /// </summary>
        [HttpPost]
        public ActionResult ValidateOnlineMailbox(string Address, int domainId, Mailbox mailbox)
        {
            ViewBag.error = "False";
            ViewBag.sourceMailbox = Address;
            if (!string.IsNullOrWhiteSpace(mailbox.access_token) ||
                !string.IsNullOrWhiteSpace(mailbox.TargetAccessToken))
            {
                // The stored row is reloaded by the posted MailboxAddress so that only the fields
                // set below change. The redirect later uses the DomainId bound on the posted
                // mailbox, not the domainId argument.
                var m = new Mailbox
                {
                    MailboxAddress = mailbox.MailboxAddress
                };
                m = _mailboxBusinessLayer.Value.GetMailbox(m);
                m.TargetMailbox = "True";
                m.Office365MailboxAddress = mailbox.Office365MailboxAddress;
                // Token authentication replaces the password, so an old target password is blanked
                // rather than kept next to the tokens.
                m.Office365MailboxPassword = "";
                // authentication tokens ...
                m.access_token = mailbox.access_token;
                m.refresh_token = mailbox.refresh_token;
                m.expires_in = mailbox.expires_in;
                m.TargetAccessToken = mailbox.TargetAccessToken;
                m.TargetRefreshToken = mailbox.TargetRefreshToken;
                m.TargetTokenExpireIn = mailbox.TargetTokenExpireIn;

                m.SendNotification = "True";
                m.StateId = 2;
                if (_mailboxBusinessLayer.Value.UpdateMailbox(m))
                {
                    //Add Audit Log Entry
                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                    {
                        Action = "Mailbox Verified",
                        ActionBy = Session["UserName"].ToString(),
                        ActionOn = m.Office365MailboxAddress,
                        ActionDescription = "The Mailbox: " + m.Office365MailboxAddress + " of Domain:  is added for Migration by " + Session["UserName"],
                        ActionType = "Mailbox",
                        ActionDateTime = DateTime.Now
                    });
                    return RedirectToAction("ViewMailboxes", "Mailbox", new { id = mailbox.DomainId, bulkSuccess = true });
                }
                else
                {
                    ViewBag.error = "Exception encountered during adding mailbox.";
                    return View(mailbox);
                }
            }
            // Credentials are checked before the row is loaded, so a failed login changes nothing
            // that is stored.
            var result = _mailboxBusinessLayer.Value.VerifyMailbox(mailbox.Office365MailboxAddress,
                mailbox.Office365MailboxPassword, domainId, false);
            if (result)
            {
                var m = new Mailbox
                {
                    MailboxAddress = mailbox.MailboxAddress
                };
                m = _mailboxBusinessLayer.Value.GetMailbox(m);
                m.TargetMailbox = "True";
                m.Office365MailboxAddress = mailbox.Office365MailboxAddress;
                m.Office365MailboxPassword = mailbox.Office365MailboxPassword;
                m.SendNotification = "True";
                m.StateId = 2;
                if (_mailboxBusinessLayer.Value.UpdateMailbox(m))
                {
                    //Add Audit Log Entry
                    _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
                    {
                        Action = "Mailbox Verified",
                        ActionBy = Session["UserName"].ToString(),
                        ActionOn = m.Office365MailboxAddress,
                        ActionDescription = "The Mailbox: " + m.Office365MailboxAddress + " of Domain:  is added for Migration by " + Session["UserName"],
                        ActionType = "Mailbox",
                        ActionDateTime = DateTime.Now
                    });
                    return RedirectToAction("ViewMailboxes", "Mailbox", new { id = mailbox.DomainId, bulkSuccess = true });
                }
                else
                {
                    ViewBag.error = "Exception encountered during adding mailbox.";
                    return View(mailbox);
                }
            }
            else
            {
                ViewBag.error = GetErrorMsg("InvalidMailbox-Login");
                return View(mailbox);
            }
        }

        /// <summary>
        /// Deletes one mailbox by id and returns the business layer's result as bare JSON. The row
        /// is loaded first because its address is still needed for the audit entry after the
        /// delete.
        /// </summary>
        [HttpGet]
        public JsonResult DeleteMailbox(string id)
        {
            if (id == null)
            {
                RedirectToAction("Index", "Home");
            }
            var mailbox = new Mailbox();
            // A null id converts to 0 here, since Convert.ToInt32 maps a null string to 0.
            mailbox.MailboxId = Convert.ToInt32(id);
            mailbox = _mailboxBusinessLayer.Value.GetMailbox(mailbox);
            // The first argument is passed as 0 and only the mailbox id identifies the row. The
            // audit entry is written whatever the delete returned.
            var success = _mailboxBusinessLayer.Value.DeleteMailbox(0, Convert.ToInt32(id));

            _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
            {
                Action = "Delete Mailbox",
                ActionBy = Session["UserName"].ToString(),
                ActionOn = mailbox.MailboxAddress,
                ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " is Deleted by " + Session["UserName"],
                ActionType = "Mailbox",
                ActionDateTime = DateTime.Now
            });
            return Json(success, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Resends the notification email for a mailbox, always without a domain GUID.
        /// SendNotification is saved as "True" only when the send succeeds; a failed send leaves
        /// the stored value as it was.
        /// </summary>
        [HttpGet]
        public JsonResult SendEmail(string id)
        {
            if (id == null)
            {
                RedirectToAction("Index", "Home");
            }
            var mailbox = new Mailbox();
            mailbox.MailboxId = Convert.ToInt32(id);
            mailbox = _mailboxBusinessLayer.Value.GetMailbox(mailbox);
            var result = _mailboxBusinessLayer.Value.SendEmailNotification(mailbox.MailboxAddress, "");
            if (result)
            {
                mailbox.SendNotification = "True";
                _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Pauses syncing by setting IsStop to "True", which LoadMailbox then shows as "Paused".
        /// The change is audited and the update result comes back as `data`.
        /// </summary>
        [HttpGet]
        public ActionResult StopSyncing(string id)
        {
            if (id == null)
            {
                RedirectToAction("Index", "Home");
            }
            var mailbox = new Mailbox();
            mailbox.MailboxId = Convert.ToInt32(id);
            mailbox = _mailboxBusinessLayer.Value.GetMailbox(mailbox);
            mailbox.IsStop = "True";
            var result = _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
            _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
            {
                Action = "Stop Syncing",
                ActionBy = Session["UserName"].ToString(),
                ActionOn = mailbox.MailboxAddress,
                ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " is Deleted by " + Session["UserName"],
                ActionType = "Mailbox",
                ActionDateTime = DateTime.Now
            });
            return Json(new { data = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Clears the pause flag, after which LoadMailbox shows the mailbox's real state name
        /// again. Unlike the other id-based actions, a null id here does return the home redirect.
        /// </summary>
        [HttpGet]
        public ActionResult ResumeSyncing(string id)
        {
            if (id == null)
            {
                return RedirectToAction("Index", "Home");
            }
            var mailbox = new Mailbox();
            mailbox.MailboxId = Convert.ToInt32(id);
            mailbox = _mailboxBusinessLayer.Value.GetMailbox(mailbox);
            mailbox.IsStop = "False";
            var result = _mailboxBusinessLayer.Value.UpdateMailbox(mailbox);
            _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
            {
                Action = "Resume Syncing",
                ActionBy = Session["UserName"].ToString(),
                ActionOn = mailbox.MailboxAddress,
                ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " is Deleted by " + Session["UserName"],
                ActionType = "Mailbox",
                ActionDateTime = DateTime.Now
            });
            return Json(new { data = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Resets a mailbox through the business layer. The row is read first only so that its
        /// address can go into the audit entry. The result comes back as `data`.
        /// </summary>
        [HttpGet]
        public ActionResult ResetMailbox(string id)
        {
            if (id == null)
            {
                RedirectToAction("Index", "Home");
            }
            var mailbox = new Mailbox
            {
                MailboxId = Convert.ToInt32(id)
            };
            mailbox = _mailboxBusinessLayer.Value.GetMailbox(mailbox);
            var success = _mailboxBusinessLayer.Value.ResetMailbox(Convert.ToInt32(id));
            _auditLogsBusinessLayer.Value.AddAuditLogs(new AuditLogs
            {
                Action = "Reset Mailbox",
                ActionBy = Session["UserName"].ToString(),
                ActionOn = mailbox.MailboxAddress,
                ActionDescription = "The Mailbox: " + mailbox.MailboxAddress + " is Reset by " + Session["UserName"],
                ActionType = "Mailbox",
                ActionDateTime = DateTime.Now
            });
            return Json(new { data = success }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Receives a bulk CSV upload for the domain named in the posted form. It enforces the
        /// license, saves the file under the install folder's TempBulkFiles, and sends the user to
        /// the 365 or Exchange review page. Each error goes back to AddMailbox with an `error`
        /// value, which that action puts in ErrorReason.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult ReadFile(HttpPostedFileBase FileUpload1)
        {
            _appSetting.UpdateAppUrl();
            // The domain id and name come from form fields next to the file input, not from the
            // route. A missing DomainId converts to 0.
            var domainId = Convert.ToInt32(Request.Form["DomainId"]);
            ViewBag.DomainName = Request.Form["DomainName"];
            var l = new ElvoTra.Licensing();
            var status = l.CheckLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
            var totalMailbox = _mailboxBusinessLayer.Value.Count();
            var totalUser = l.MigrationUsers;
            if (ModelState.IsValid)
            {
                // A license status of 0 blocks the upload before the file is looked at.
                if (status == 0)
                {
                    ViewBag.error = "NoLicense";
                    return
                        Redirect(Url.Action("AddMailbox", "Mailbox", new { id = domainId, error = "NoLicense" }));
                }

                // The cap is checked against the current mailbox count only. A CSV holding more
                // rows than the remaining room still passes this check.
                if ((totalUser) <= _mailboxBusinessLayer.Value.Count())
                {
                    ViewBag.error = "NoLicense";
                    return Redirect(Url.Action("AddMailbox", "Mailbox", new { id = domainId, error = "NoLicense" }));
                }
                if (FileUpload1 != null && FileUpload1.ContentLength > 0)
                {
                    string message;
                    // Only names that end in ".csv" are accepted; EndsWith is case-sensitive, so
                    // ".CSV" is rejected.
                    if (FileUpload1.FileName.EndsWith(".csv"))
                    {
                        var path = _appSetting.GetInstalfolderpath();
                        // The folder name is appended straight to the install path, so that path
                        // has to end with a directory separator.
                        var directoryPath = path + "TempBulkFiles";
                        if (!System.IO.Directory.Exists(directoryPath))
                        {
                            System.IO.Directory.CreateDirectory(directoryPath);
                        }

                        // GetFileName keeps only the last segment of the name the browser sent, so
                        // the file is written inside TempBulkFiles. Two uploads with the same name
                        // share one path.
                        var uploadFileName = System.IO.Path.GetFileName(FileUpload1.FileName);
                        var filePath = directoryPath + "\\" + uploadFileName;
                        FileUpload1.SaveAs(filePath);
                        // The domain's 365 flag decides which parser will read the file. The file
                        // name and domain id travel in the redirect query, not in Session.
                        if (new DomainBusinessLayer().GetDomain(domainId).Is360)
                        {
                            return RedirectToAction("OfficeMailboxFile", new { fileName = uploadFileName, domainId });
                        }

                        return RedirectToAction("ExchangeMailboxFile", new { fileName = uploadFileName, domainId });
                    }
                    else
                    {
                        message = GetErrorMsg("MailboxFile-Format");
                        return Redirect(Url.Action("AddMailbox", "Mailbox", new { id = domainId, error = message }));
                    }
                }
                else
                {
                    var message = GetErrorMsg("MailboxFile-Required");
                    ModelState.AddModelError("FileUpload1", "Please upload your file");
                    return Redirect(Url.Action("AddMailbox", "Mailbox", new { id = domainId, error = message }));
                }
            }
            // An invalid ModelState re-renders AddMailbox without a model, so no domain data or
            // help text is set for it.
            return View("AddMailbox");
        }

        /// <summary>
        /// Review page for an Exchange CSV. The view gets the file name and domain id that
        /// LoadExchangeFile and SaveExchangeFile are later called with.
        /// </summary>
        public ActionResult ExchangeMailboxFile(string fileName, int domainId)
        {
            ViewBag.filename = fileName;
            ViewBag.DomainName = new DomainBusinessLayer().GetDomain(domainId).DomainName;
            ViewBag.domainid = domainId;
            return View();
        }

        /// <summary>
        /// Parses the uploaded Exchange CSV into a preview model for the review page. The same file
        /// is read again on save.
        /// </summary>
        public ActionResult LoadExchangeFile(string fileName, int domainId)
        {
            var appSetting = new AppSetting();
            var path = appSetting.GetInstalfolderpath();
            // Only the last segment of fileName is kept, so the path always points inside
            // TempBulkFiles.
            var filePath = path + "TempBulkFiles\\" + System.IO.Path.GetFileName(fileName);
            var model = new MailboxBusinessLayer().ParseExchangeFile(filePath, domainId);
            return Json(model, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Imports the Exchange CSV rows for the domain. The client receives only a boolean status,
        /// not per-row results.
        /// </summary>
        public ActionResult SaveExchangeFile(string fileName, int domainId)
        {
            var appSetting = new AppSetting();
            var path = appSetting.GetInstalfolderpath();
            var filePath = path + "TempBulkFiles\\" + System.IO.Path.GetFileName(fileName);
            var saved = new MailboxBusinessLayer().SaveExchangeFile(filePath, domainId);
            if (saved)
            {
                return Json(new { status = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { status = false }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Review page for a 365 CSV, the counterpart of ExchangeMailboxFile.
        /// </summary>
        public ActionResult OfficeMailboxFile(string fileName, int domainId)
        {
            ViewBag.filename = fileName;
            ViewBag.DomainName = new DomainBusinessLayer().GetDomain(domainId).DomainName;
            ViewBag.domainid = domainId;
            return View();
        }

        /// <summary>
        /// Parses the uploaded 365 CSV into a preview model, built the same way as the Exchange
        /// path.
        /// </summary>
        public ActionResult LoadOfficeFile(string fileName, int domainId)
        {
            var appSetting = new AppSetting();
            var path = appSetting.GetInstalfolderpath();
            var filePath = path + "TempBulkFiles\\" + System.IO.Path.GetFileName(fileName);
            var model = new MailboxBusinessLayer().ParseOfficeFile(filePath, domainId);
            return Json(model, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Imports the 365 CSV rows for the domain and reports only success or failure.
        /// </summary>
        public ActionResult SaveOfficeFile(string fileName, int domainId)
        {
            var appSetting = new AppSetting();
            var path = appSetting.GetInstalfolderpath();
            var filePath = path + "TempBulkFiles\\" + System.IO.Path.GetFileName(fileName);
            var saved = new MailboxBusinessLayer().SaveOfficeFile(filePath, domainId);
            if (saved)
            {
                return Json(new { status = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { status = false }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Partial view of a mailbox's email records. The migration type is passed along so that
        /// the view can offer the IMAP or EWS actions used by the failed-email endpoints below.
        /// </summary>
        [HttpGet]
        public PartialViewResult GetEmailsStats(int mailboxId)
        {
            var emailRecords = _emailBusinessLayer.Value.EmailsRecords_List(mailboxId);

            var mailbox = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox { MailboxId = mailboxId });
            var emailRecordViewModel = new EmailRecordViewModel
            {
                EmailsRecords = emailRecords,
                MailboxName = mailbox.MailboxAddress,
                DomainMigrationType = mailbox.DomainMigrationType
            };
            return PartialView("EmailsStats", emailRecordViewModel);
        }

        /// <summary>
        /// Stores new priorities from a posted email record. Only IsSuccess is returned.
        /// </summary>
        [HttpPost]
        public JsonResult SetEmailRecordPriority(EmailsRecords emailRecord)
        {
            var res = _emailBusinessLayer.Value.UpdateEmailRecordPriorities(emailRecord);
            return Json(new StatusModel { IsSuccess = res.IsSuccess }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Sets the ignore-sync value for one record id and returns the business layer's result as
        /// `status`.
        /// </summary>
        [HttpPost]
        public JsonResult SetIgnoreSync(int ignoreSync, int recordId)
        {
            var businessLayer = new MailboxBusinessLayer();
            var result = businessLayer.SetIgnoreSync(ignoreSync, recordId);
            return Json(new { status = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Partial view listing the failed emails of one record. For IMAP it loads the failed UIDs
        /// and their folder, then fetches message details by logging in with the mailbox's stored
        /// source credentials. For EWS it fetches the failed items from the record and the mailbox.
        /// The UId of each entry is the value MoveMailbox and IgnoreMailbox later receive as `uid`.
        /// </summary>
        [HttpGet]
        public PartialViewResult GetFailedEmailsStats(int recordId, int mailboxId)
        {
            var mailbox = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox { MailboxId = mailboxId });
            var model = new FailedEmailMessageModel() { RecordId = recordId, MailboxName = mailbox.MailboxAddress, DomainMigrationType = mailbox.DomainMigrationType };

            switch (mailbox.DomainMigrationType)
            {
                case MigrationType.IMAP:
                    //IMAP
                    string folderName = "";
                    // GetFailedUid returns the UID list and writes the record's folder name into
                    // folderName through the ref argument.
                    var failedUids = _emailBusinessLayer.Value.GetFailedUid(recordId, ref folderName);
                    // Only the fields needed for the IMAP login are copied.
                    var operatingMailbox = new Mailbox
                    {
                        MailboxAddress = mailbox.MailboxAddress,
                        DomainId = mailbox.DomainId,
                        MailboxPassword = mailbox.MailboxPassword,
                        StateId = 1
                    };
                    var data = _mailboxBusinessLayer.Value.GetMailboxesDetails(operatingMailbox.MailboxAddress, operatingMailbox.MailboxPassword,
                        operatingMailbox.DomainId.ToString(), folderName, failedUids);
                    // If the details lookup returns null while UIDs exist, the list is rebuilt
                    // from bare UIDs and IsError is set. The user can then still move or ignore
                    // each message without seeing its subject or sender. With no failed UIDs, data
                    // stays null.
                    if (data == null && failedUids != null && failedUids.Count > 0)
                    {
                        model.IsError = true;
                        data = new List<MailboxMessage>();
                        foreach (var failedUid in failedUids)
                        {
                            data.Add(new MailboxMessage { UId = failedUid });
                        }
                    }

                    model.FailedMailboxMessages = data;
                    model.FolderName = folderName;
                    break;
                case MigrationType.EWS:
                    var emailRecord = _emailBusinessLayer.Value.GetEmailRecord(recordId);
                    var failedEmails = _mailboxBusinessLayer.Value.GetFailedEmailsEWS(emailRecord, mailbox);
                    // Each EWS item is flattened into a MailboxMessage. The date uses a two-digit
                    // day, the full month name and a four-digit year, and the EWS UniqueId becomes
                    // the UId.
                    model.FailedMailboxMessages = failedEmails.Emails.Select(c => new MailboxMessage()
                    {
                        Subject = c.Subject,
                        From = c.From.Address,
                        Date = c.DateTimeReceived.ToString("dd-MMMM-yyyy"),
                        UId = c.Id.UniqueId
                    }).ToList();
                    model.FolderName = emailRecord.FolderName;
                    break;
                default:
                    // Any other migration type throws out of the action, and no partial view is
                    // returned.
                    throw new ArgumentOutOfRangeException();
            }

            return PartialView("FailedEmailsStats", model);
        }

        /// <summary>
        /// Retries one failed email of a record. The migration type comes from the client, not from
        /// the mailbox. For IMAP the business layer gets the current transferred count and size
        /// along with the folder and uid. For EWS the record's stats are only adjusted when the
        /// move succeeds.
        /// </summary>
        [HttpPost]
        public JsonResult MoveMailbox(int recordId, string uid, MigrationType domainMigrationType)
        {
            var emailRecords = _emailBusinessLayer.Value.GetEmailRecord(recordId);
            var mailbox = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox { MailboxId = emailRecords.MailboxId });
            var result = false;
            switch (domainMigrationType)
            {
                case MigrationType.IMAP:
                    result = _mailboxBusinessLayer.Value.MoveMailboxes(mailbox.DomainId.ToString(), emailRecords.MailboxId, emailRecords.FolderName, uid, emailRecords.TransferredEmails, emailRecords.TransferredSize);
                    break;
                case MigrationType.EWS:
                    var moveEmailResult = _mailboxBusinessLayer.Value.MoveFailedEmailEWS(uid, mailbox, emailRecords);
                    if (moveEmailResult.IsSuccess)
                    {
                        result = moveEmailResult.IsSuccess;
                        // Moves one email from failed to transferred. For example, failed 3,
                        // transferred 100, size 5000 and a moved size of 200 become 2, 101 and
                        // 5200. The new values are worked out from the record read at the start of
                        // this action.
                        _emailBusinessLayer.Value.UpdateEmailRecordStatsEWS(recordId, emailRecords.TotalFailedEmails - 1,
                            emailRecords.TransferredEmails + 1, emailRecords.TransferredSize + moveEmailResult.TransferredEmailSize);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(domainMigrationType), domainMigrationType, null);
            }

            return Json(new { status = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Drops one failed email from the retry list without moving it. For IMAP the record's
        /// comma-separated FailedEmailUIDs are rewritten without that uid. For EWS the business
        /// layer ignores the item first, and the stats change only if it reports success.
        /// </summary>
        [HttpPost]
        public JsonResult IgnoreMailbox(int recordId, string uid, MigrationType domainMigrationType)
        {
            var emailRecords = _emailBusinessLayer.Value.GetEmailRecord(recordId);
            var mailbox = _mailboxBusinessLayer.Value.GetMailbox(new Mailbox { MailboxId = emailRecords.MailboxId });
            var result = false;
            switch (domainMigrationType)
            {
                case MigrationType.IMAP:
                    // Example: stored UIDs "11,12,13" with uid "12" leave [11, 13]. List.Remove
                    // takes out only the first match and does nothing if the uid is absent.
                    var failedEmailsUids = emailRecords.FailedEmailUIDs.Split(',').ToList();
                    if (failedEmailsUids.Any()) failedEmailsUids.Remove(uid);
                    // For IMAP an ignored email counts as transferred: TransferredEmails goes up
                    // by one while the size stays the same, so 100 becomes 101.
                    _mailboxBusinessLayer.Value.AddFailedUids(emailRecords.MailboxId, emailRecords.FolderName, failedEmailsUids, emailRecords.TransferredEmails + 1, emailRecords.TransferredSize);
                    result = true;
                    break;
                case MigrationType.EWS:
                    var statusModel = _mailboxBusinessLayer.Value.IgnoreEmailEWS(uid, mailbox);
                    if (statusModel.IsSuccess)
                    {
                        result = true;
                        // For EWS the failed count drops by one and the transferred figures stay
                        // as they were, unlike the IMAP branch above.
                        _emailBusinessLayer.Value.UpdateEmailRecordStatsEWS(recordId, emailRecords.TotalFailedEmails - 1,
                            emailRecords.TransferredEmails, emailRecords.TransferredSize);
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(domainMigrationType), domainMigrationType, null);
            }

            return Json(new { status = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Looks up a configured error text by key, such as "InvalidMailbox-Login" or
        /// "LicenseLimit-Exceed", using a new business-layer instance on each call.
        /// </summary>
        private string GetErrorMsg(string key)
        {
            var bl = new MessagesBussinessLayer();
            return bl.GetErrorMessage(key);
        }

        /// <summary>
        /// Looks up a configured success or help text by key. The AddMailbox actions use it to load
        /// the bulk-file help.
        /// </summary>
        private string GetSuccessMsg(string key)
        {
            var bl = new MessagesBussinessLayer();
            return bl.GetSuccessMessage(key);
        }
    }
}
