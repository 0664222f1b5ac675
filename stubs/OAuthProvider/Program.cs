// Stands in for an OpenID Connect sign-in provider (a sign-in service such as Microsoft's or Google's), for the
// web app's OAuth sign-in and for dovecot's XOAUTH2. An HttpListener program on http://127.0.0.1:<port>/ (port
// from the first argument or OAUTH_PORT):
//   GET  /.well-known/openid-configuration  the discovery document
//   GET  /authorize   asks for the user name; its POST answers with a form that posts code and state to the
//                     redirect_uri, as response_mode=form_post does
//   POST /token       authorization_code and refresh_token grants: access_token, refresh_token, expires_in and
//                     an unsigned id_token (JWT) with name and preferred_username; anything else is invalid_grant
//   POST /introspect  token=...: {"active":true,"username":...} for an access token it issued, else inactive
// Any user name signs in (no password); a code works once. A user's tokens are always "at-<user>" and
// "rt-<user>", so data keyed by an access token (the Google stand-in's folders) can be laid out beforehand.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace OAuthProvider
{
    static class Program
    {
        static readonly ConcurrentDictionary<string, string> codes = new ConcurrentDictionary<string, string>();
        static readonly ConcurrentDictionary<string, bool> users = new ConcurrentDictionary<string, bool>();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        static void Main(string[] args)
        {
            var issuer = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("OAUTH_PORT"));
            var listener = new HttpListener();
            listener.Prefixes.Add(issuer + "/");
            listener.Start();
            Console.WriteLine("OAuth provider on " + issuer);
            while (true)
            {
                var context = listener.GetContext();
                try { Serve(context, issuer); }
                catch (Exception e) { Console.WriteLine(e); context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        static void Serve(HttpListenerContext context, string issuer)
        {
            var request = context.Request;
            var form = request.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())
                : request.QueryString;
            string user = null;
            switch (request.Url.AbsolutePath)
            {
                case "/.well-known/openid-configuration":
                    Send(context, 200, "application/json", json.Serialize(new Dictionary<string, object>
                    {
                        { "issuer", issuer }, { "authorization_endpoint", issuer + "/authorize" },
                        { "token_endpoint", issuer + "/token" }, { "introspection_endpoint", issuer + "/introspect" },
                        { "response_modes_supported", new[] { "form_post" } }
                    }));
                    return;
                case "/authorize":
                    if (string.IsNullOrEmpty(form["username"]))
                    {
                        Send(context, 200, "text/html", "<form method=\"post\" action=\"/authorize\">" + Hidden("redirect_uri", form["redirect_uri"])
                            + Hidden("state", form["state"]) + "<label>User name <input name=\"username\"></label><button>Sign in</button></form>");
                        return;
                    }
                    var code = Guid.NewGuid().ToString("N");
                    codes[code] = form["username"];
                    Send(context, 200, "text/html", "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(form["redirect_uri"]) + "\">"
                        + Hidden("code", code) + Hidden("state", form["state"]) + "<button>Continue</button></form><script>document.forms[0].submit()</script>");
                    return;
                case "/token":
                    if (form["grant_type"] == "authorization_code") codes.TryRemove(form["code"] ?? "", out user);
                    else if (form["grant_type"] == "refresh_token") user = Issued(form["refresh_token"], "rt-");
                    if (user == null)
                    {
                        Send(context, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                        return;
                    }
                    users[user] = true;
                    Send(context, 200, "application/json", json.Serialize(new Dictionary<string, object>
                    {
                        { "access_token", "at-" + user }, { "refresh_token", "rt-" + user }, { "token_type", "Bearer" },
                        { "expires_in", 3600 }, { "id_token", IdToken(issuer, form["client_id"], user) }
                    }));
                    return;
                case "/introspect":
                    user = Issued(form["token"], "at-");
                    Send(context, 200, "application/json", user == null ? "{\"active\":false}"
                        : json.Serialize(new Dictionary<string, object> { { "active", true }, { "username", user } }));
                    return;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
        }

        /// <summary>The user of a token this provider issued, or null.</summary>
        static string Issued(string token, string prefix)
        {
            return token != null && token.StartsWith(prefix) && users.ContainsKey(token.Substring(prefix.Length)) ? token.Substring(prefix.Length) : null;
        }

        static string IdToken(string issuer, string clientId, string user)
        {
            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            var claims = new Dictionary<string, object>
            {
                { "iss", issuer }, { "aud", clientId ?? "" }, { "sub", user }, { "name", user }, { "preferred_username", user },
                { "iat", now }, { "exp", now + 3600 }
            };
            return Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(json.Serialize(claims)) + ".";
        }

        static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string Hidden(string name, string value)
        {
            return "<input type=\"hidden\" name=\"" + name + "\" value=\"" + WebUtility.HtmlEncode(value) + "\">";
        }

        static void Send(HttpListenerContext context, int status, string type, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
