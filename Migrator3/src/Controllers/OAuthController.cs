/*
 * Runs an OAuth authorization-code sign-in against a domain's source or target mail server and,
 * when the sign-in carries a domain guid, saves the resulting tokens on the matching stored
 * mailbox. Authorize loads the domain's stored OAuth settings, finds the authorization endpoint
 * from the discovery document, and redirects the browser there with a state value and a matching
 * cookie. The provider posts the code back to Token, which checks the state against the cookie and
 * exchanges the code at the token endpoint. Token then works out the mailbox address, proves the
 * token with an IMAP login, and either saves the tokens or hands them to the view. Every outcome,
 * including any exception, ends in the SignInCallback view, with ViewBag flags telling it which
 * case happened.
 */
using Migrator3.BusinessLayer;
using Migrator3.Controllers;
using Migrator3.Models;
using Newtonsoft.Json;
using S22.Imap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Net;
using Google.Apis.Gmail.v1.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Collections;
using Migrator3.Classes;
using System.IO;

namespace Migrator3.Controllers
{
    /// <summary>
    /// Both actions accept requests from users who are not signed in, and Token is reached by the
    /// browser posting the provider's answer back.
    /// </summary>
    [AllowAnonymous]
    public class OAuthController : ControllerBase
    {
        /// <summary>
        /// A non-empty domainGuid chooses the domain instead of domainId, but the state carries the
        /// DomainId resolved from the settings rather than the argument, so Token can always look
        /// the domain up by id.
        /// </summary>
        public ActionResult Authorize(int domainId = 0, bool isTarget = false, string domainGuid = "")
        {
            try
            {
                OAuth oAuth = GetConfigrations(domainId, isTarget, domainGuid);
                var baseUrl = System.Web.HttpContext.Current.Request.Url.Scheme + "://" + System.Web.HttpContext.Current.Request.Url.Host + (System.Web.HttpContext.Current.Request.Url.IsDefaultPort ? string.Empty : ":" + System.Web.HttpContext.Current.Request.Url.Port) + System.Web.HttpContext.Current.Request.ApplicationPath;
                // Token builds this same string the same way, because the provider requires the
                // redirect_uri sent with the code exchange to match the one sent here.
                var callBackUrl = baseUrl + "OAuth/Token";
                var url = GetAuthorizationEndpoint(oAuth.DiscoveryDocumentUri) + "?";
                // The state ends with a value kept in this browser's cookie, so that Token takes only the answer to
                // a sign-in this browser started.
                var browserState = Guid.NewGuid().ToString("N");
                Response.Cookies.Add(new HttpCookie("OAuthState", browserState) { HttpOnly = true });
                // access_type=offline with prompt=consent asks for a refresh token as well, and
                // response_mode=form_post makes the provider post code and state to Token as form
                // fields. The state is four comma-joined parts, e.g. "7,False,,3f2a…" when no guid
                // is given; the empty third part still keeps the count at four.
                url += "access_type=offline&prompt=consent&client_id=" + HttpUtility.UrlEncode(oAuth.ClientId) + "&scope=" + HttpUtility.UrlEncode(oAuth.AdditionalScopes) + "&redirect_uri=" + HttpUtility.UrlEncode(callBackUrl) + "&response_mode=form_post&response_type=code&state=" + oAuth.DomainId + "," + isTarget + "," + domainGuid + "," + browserState;
                return Redirect(url);
            }
            catch (Exception ex)
            {
                // Failures in the settings lookup or the discovery fetch are shown in the callback
                // view instead of redirecting.
                ViewBag.error = ex.Message;
                return View("SignInCallback");
            }
        }

        //New method for OAth - 19-jul-2022
        public ActionResult Token()
        {
            int DomainId = 0;
            string AccessToken = "";
            string RefreshToken = "";
            string MailboxAddress = "";
            int ExpierIn = 0;
            string domainGuid = "";

            // Defaults go into ViewBag first so the view has values even when the code returns
            // early or throws.
            ViewBag.AccessToken = AccessToken;
            ViewBag.RefreshToken = RefreshToken;
            ViewBag.ExpireIn = ExpierIn;
            ViewBag.IsTarget = false;

            try
            {
                MailboxViewModel mailbox = new MailboxViewModel();
                var baseUrl = System.Web.HttpContext.Current.Request.Url.Scheme + "://" + System.Web.HttpContext.Current.Request.Url.Host + (System.Web.HttpContext.Current.Request.Url.IsDefaultPort ? string.Empty : ":" + System.Web.HttpContext.Current.Request.Url.Port) + System.Web.HttpContext.Current.Request.ApplicationPath;
                var callBackUrl = baseUrl + "OAuth/Token";
                var request = this.Request;
                bool isTarget = false;

                // Get the code & state sent by the provider
                string code = request.Form["code"];
                // A missing state field makes ToString throw, and the catch below turns that into
                // an error message.
                string state = request.Form["state"].ToString();
                List<string> stateParts = state.Split(new char[] { ',' }).ToList();
                // The fourth part must equal the cookie Authorize set, so a missing cookie, a
                // different browser, or a state with any other number of parts is refused.
                if (stateParts.Count != 4 || request.Cookies["OAuthState"] == null || stateParts[3] != request.Cookies["OAuthState"].Value)
                {
                    throw new Exception("The answer does not belong to a sign-in started here.");
                }
                DomainId = Convert.ToInt32(stateParts[0]);
                // isTarget was written by bool.ToString as "True" or "False", and
                // Convert.ToBoolean reads that back.
                isTarget = Convert.ToBoolean(stateParts[1]);
                domainGuid = stateParts[2];

                ViewBag.IsTarget = isTarget;

                // With no code, such as when the provider answers with an error, the view is shown
                // with the defaults.
                if (code != null)
                {
                    // The lookup uses the id only, since the state already holds the DomainId that
                    // Authorize resolved from the guid.
                    var detail = GetConfigrations(DomainId, isTarget);

                    var tokenEndpoint = GetTokenEndpoint(detail.DiscoveryDocumentUri) + "?";

                    //special case for g suite - 20-jul-2022
                    string scopes = "";

                    // For the Gmail server all configured scopes are sent. For other servers only
                    // the first space-separated scope containing "All" is sent, e.g. "openid
                    // offline_access Mail.All" sends just "Mail.All".
                    if (detail.Server == "imap.gmail.com")
                    {
                        scopes = detail.AdditionalScopes;
                    }
                    else
                    {
                        List<string> scop = detail.AdditionalScopes.Split(' ').ToList();
                        scopes = scop.FirstOrDefault(a => a.Contains("All"));
                    }

                    // This is the authorization-code grant body, and its redirect_uri has to match
                    // the value Authorize sent.
                    var parameters = "client_id=" + HttpUtility.UrlEncode(detail.ClientId) + "&scope=" + HttpUtility.UrlEncode(scopes) + "&code=" + HttpUtility.UrlEncode(code) + "&redirect_uri=" + HttpUtility.UrlEncode(callBackUrl) + "&grant_type=authorization_code&client_secret=" + HttpUtility.UrlEncode(detail.ClientSecret);

                    // The form-encoded body is written in full before GetResponse. A non-success
                    // status makes GetResponse throw a WebException, which ends in the catch.
                    var tokenRequest = (HttpWebRequest)WebRequest.Create(tokenEndpoint);

                    tokenRequest.Method = "POST";
                    var postBytes = Encoding.UTF8.GetBytes(parameters);
                    tokenRequest.ContentType = "application/x-www-form-urlencoded";
                    tokenRequest.ContentLength = postBytes.Length;
                    var stream = tokenRequest.GetRequestStream();
                    stream.Write(postBytes, 0, postBytes.Length);
                    stream.Close();
                    string result;
                    using (var response = tokenRequest.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }

                    // Read as dynamic, so fields absent from the JSON come back null; a response
                    // without access_token skips the address and IMAP steps below.
                    dynamic output = JsonConvert.DeserializeObject(result);

                    AccessToken = output.access_token;
                    string idToken = output.id_token;
                    RefreshToken = output.refresh_token;

                    ExpierIn = output.expires_in;

                    if (!string.IsNullOrEmpty(AccessToken))
                    {
                        if (detail.Server == "imap.gmail.com")
                        {
                            Google.Apis.Gmail.v1.GmailService service = new Google.Apis.Gmail.v1.GmailService();
                            // The Gmail profile of "me", fetched with the new access token, gives
                            // the signed-in address.
                            var profileRequest = service.Users.GetProfile("me");
                            profileRequest.OauthToken = AccessToken;

                            //Gets the accessed user's profile
                            Profile profile = profileRequest.Execute();

                            MailboxAddress = profile.EmailAddress.ToString();
                        }
                        else
                        {
                            // For other providers the address is the preferred_username claim from
                            // the id_token returned alongside the access token.
                            var jwtHandler = new JwtSecurityTokenHandler();
                            var jwtSecurityToken = jwtHandler.ReadJwtToken(idToken);
                            var claims = jwtSecurityToken.Claims.ToList();
                            var nameClaim = claims.FirstOrDefault(j => j.Type == "name")?.Value;
                            MailboxAddress = claims.FirstOrDefault(j => j.Type == "preferred_username").Value;
                        }

                        // When a guid is given the address must already be a known mailbox;
                        // otherwise the view goes back to its login page and nothing is stored.
                        if (!string.IsNullOrWhiteSpace(domainGuid) && !_mailboxBusinessLayer.Value.CheckExistance(MailboxAddress))
                        {
                            ViewBag.loginPageCall = "True";
                            return View("SignInCallback");
                        }

                        //For testing before updating anything
                        if (detail.Server == "imap.gmail.com")
                        {

                            // Logging in over IMAP with XOAuth2 proves the token works for this
                            // address before anything is stored. A failed login throws and ends in
                            // the catch, leaving the stored mailbox untouched.
                            using (var imap = new S22.Imap.ImapClient(detail.Server, (int)detail.ServerPort, MailboxAddress, AccessToken, AuthMethod.XOAuth2, true))
                            {
                                imap.Logout();
                            }
                        }
                        else
                        {
                            // Here SSL follows the stored port type string "True", and searching
                            // and fetching all messages without attachments must also succeed.
                            using (var imap = new ImapClient(detail.Server, (int)detail.ServerPort, MailboxAddress, AccessToken, AuthMethod.XOAuth2, useSsl: detail.ServerPortType == "True"))
                            {
                                var all = imap.Search(SearchCondition.All());
                                var uids = imap.GetMessages(all, FetchOptions.NoAttachments);
                            }
                        }

                        // Without a guid the tokens are not stored; they fall through to ViewBag
                        // for the view to use.
                        if (!string.IsNullOrWhiteSpace(domainGuid))
                        {
                            mailbox.Mailbox.access_token = AccessToken;
                            mailbox.Mailbox.refresh_token = RefreshToken;
                            // The address is lower-cased here, and this form is the one
                            // UpdateMailbox looks up and saves.
                            mailbox.Mailbox.MailboxAddress = MailboxAddress.ToLower();
                            mailbox.Mailbox.expires_in = ExpierIn;

                            var res = UpdateMailbox(mailbox);

                            // ErrorReason is a string flag set by UpdateMailbox, where "False"
                            // means the save succeeded.
                            if (res != null && res.ErrorReason == "False")
                            {
                                // The session remembers the signed-in address, and the view moves
                                // to its verify step with the guid and the address.
                                Session["SignedInMailbox"] = MailboxAddress;
                                ViewBag.VerifyPageCall = "True";
                                ViewBag.DomainGuid = domainGuid;
                                ViewBag.Email = MailboxAddress;
                                return View("SignInCallback");
                            }
                            else
                            {
                                ViewBag.loginPageCall = "True";
                                return View("SignInCallback");
                            }
                        }
                    }
                }
                else
                {
                    return View("SignInCallback");
                }

                ViewBag.AccessToken = AccessToken;
                ViewBag.RefreshToken = RefreshToken;
                ViewBag.ExpireIn = ExpierIn;
                ViewBag.Email = MailboxAddress;

                return View("SignInCallback");
            }
            catch (Exception ex)
            {
                ViewBag.error = ex.Message;
                return View("SignInCallback");
            }
        }

        /// <summary>
        /// Picks the domain by guid when one is given, otherwise by id, then fills the settings
        /// from either the source or the target server fields. Each of the four keys is matched
        /// exactly by name, e.g. "ClientID" or "Client Secret". If the stored JSON doesn't
        /// deserialize, only DomainId is set, and callers then fail when they use the empty
        /// endpoint fields, ending in their catch blocks.
        /// </summary>
        private OAuth GetConfigrations(int id = 0, bool isTarget = false, string domainGuid = "")
        {
            Domain domain;

            if (string.IsNullOrEmpty(domainGuid))
            {
                domain = _domainBusinessLayer.Value.GetDomain(id);
            }
            else
            {
                domain = _domainBusinessLayer.Value.GetDomainByGuid(domainGuid);
            }

            OAuth oAuth = new OAuth();
            oAuth.DomainId = domain.DomainId;

            if (isTarget == false)
            {
                var configrations = DeserializeDetails(domain.SourceServerOAuthSettings);
                if (configrations != null)
                {
                    oAuth.ClientId = configrations.FirstOrDefault(a => a.Key == "ClientID").Value.ToString();
                    oAuth.ClientSecret = configrations.FirstOrDefault(a => a.Key == "Client Secret").Value.ToString();
                    oAuth.DiscoveryDocumentUri = configrations.FirstOrDefault(a => a.Key == "Discovery Document URI").Value.ToString();
                    oAuth.AdditionalScopes = configrations.FirstOrDefault(a => a.Key == "Additional Scopes").Value.ToString();
                    oAuth.Server = domain.SourceServer;
                    oAuth.ServerPort = domain.SourceServerPort;
                    oAuth.ServerPortType = domain.SourceServerPortType;
                }
            }
            else
            {
                var configrations = DeserializeDetails(domain.TargetServerOAuthSettings);
                if (configrations != null)
                {
                    oAuth.ClientId = configrations.FirstOrDefault(a => a.Key == "ClientID").Value.ToString();
                    oAuth.ClientSecret = configrations.FirstOrDefault(a => a.Key == "Client Secret").Value.ToString();
                    oAuth.DiscoveryDocumentUri = configrations.FirstOrDefault(a => a.Key == "Discovery Document URI").Value.ToString();
                    oAuth.AdditionalScopes = configrations.FirstOrDefault(a => a.Key == "Additional Scopes").Value.ToString();
                    oAuth.Server = domain.TargetServer;
                    oAuth.ServerPort = domain.TargetServerPort;
                    oAuth.ServerPortType = domain.TargetServerPortType;
                }
            }

            return oAuth;
        }

        /// <summary>
        /// Reads the stored settings JSON as a list of key/value entries, and any failure, such as
        /// malformed JSON, returns null instead of throwing.
        /// </summary>
        private IList<DetailKeyValuePairModel> DeserializeDetails(string details)
        {
            try
            {
                var jSearializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                return jSearializer.Deserialize<IList<DetailKeyValuePairModel>>(details);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the discovery document on every call and returns its authorization endpoint.
        /// .Result blocks the request thread until the download ends, and a non-success status
        /// throws from EnsureSuccessStatusCode.
        /// </summary>
        private string GetAuthorizationEndpoint(string discoveryDocumentUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                var response = httpClient.GetAsync(discoveryDocumentUrl).Result;

                response.EnsureSuccessStatusCode();

                string result = response.Content.ReadAsStringAsync().Result;

                var openIDConfiguration = JsonConvert.DeserializeObject<OpenIDConfiguration>(result);
                return openIDConfiguration.AuthorizationEndpoint;
            }
        }

        /// <summary>
        /// Works the same way as GetAuthorizationEndpoint but returns the token endpoint, so Token
        /// downloads the document again rather than reusing the copy fetched during Authorize.
        /// </summary>
        private string GetTokenEndpoint(string discoveryDocumentUrl)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                var response = httpClient.GetAsync(discoveryDocumentUrl).Result;

                response.EnsureSuccessStatusCode();

                string result = response.Content.ReadAsStringAsync().Result;

                var openIDConfiguration = JsonConvert.DeserializeObject<OpenIDConfiguration>(result);
                return openIDConfiguration.TokenEndpoint;
            }
        }

        /// <summary>
        /// Loads the stored mailbox by address, copies in the new tokens and expiry, stamps
        /// Created_Time with local time, and saves it. The outcome goes back on the passed view
        /// model as ErrorReason ("False" on success, "True" on failure) with a message looked up by
        /// key.
        /// </summary>
        private MailboxViewModel UpdateMailbox(MailboxViewModel mailbox)
        {
            // Only the address is filled in before the lookup, and the object GetMailbox returns
            // replaces this one.
            Mailbox vmailBox = new Mailbox();
            vmailBox.MailboxAddress = mailbox.Mailbox.MailboxAddress;

            vmailBox = _mailboxBusinessLayer.Value.GetMailbox(vmailBox);
            vmailBox.access_token = mailbox.Mailbox.access_token;
            vmailBox.refresh_token = mailbox.Mailbox.refresh_token;
            vmailBox.expires_in = mailbox.Mailbox.expires_in;
            vmailBox.Created_Time = DateTime.Now;

            if (_mailboxBusinessLayer.Value.UpdateMailbox(vmailBox))
            {
                mailbox.ErrorMessage = GetSuccessMsg("Mailbox-Added");
                mailbox.ErrorReason = "False";

                return mailbox;
            }
            else
            {
                mailbox.ErrorMessage = GetErrorMsg("Mailbox-Add-Failed");
                mailbox.ErrorReason = "True";

                return mailbox;
            }
        }

        /// <summary>
        /// Each message lookup creates its own MessagesBussinessLayer and returns the error text
        /// stored under the key.
        /// </summary>
        private string GetErrorMsg(string key)
        {
            MessagesBussinessLayer Msg = new MessagesBussinessLayer();
            return Msg.GetErrorMessage(key);
        }

        /// <summary>
        /// Works like GetErrorMsg but reads the success text for the key.
        /// </summary>
        private string GetSuccessMsg(string key)
        {
            MessagesBussinessLayer Msg = new MessagesBussinessLayer();
            return Msg.GetSuccessMessage(key);
        }
    }
}
