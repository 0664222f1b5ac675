// Stand-in plumbing for Google's Gmail, Calendar and Tasks services: each OAuth access token names an
// account folder <GOOGLE_STUB_ROOT>/<access token>/ of JSON files; an unknown token fails with 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Requests;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Stubs
{
    internal static class StubStore
    {
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("GOOGLE_STUB_ROOT");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "google-stub") : root;
            }
        }

        // The token a service was built with: the stored access token of its UserCredential, as it stands.
        internal static string TokenOf(BaseClientService.Initializer initializer)
        {
            var credential = initializer == null ? null : initializer.HttpClientInitializer as UserCredential;
            return credential == null || credential.Token == null ? null : credential.Token.AccessToken;
        }

        // The account folder of the request's OauthToken, else of the service's credential.
        internal static string Account(string service, string oauthToken, string serviceToken)
        {
            string token = string.IsNullOrEmpty(oauthToken) ? serviceToken : oauthToken;
            string dir = string.IsNullOrEmpty(token) ? null : Path.Combine(Root, token);
            if (dir == null || !Directory.Exists(dir))
                throw Fail(service, HttpStatusCode.Unauthorized, "Request had invalid authentication credentials. "
                    + "Expected OAuth 2 access token, login cookie or other valid authentication credential.");
            return dir;
        }

        // A JSON file of the account, or null when it is not there.
        internal static T Read<T>(string dir, string file) where T : class
        {
            string path = Path.Combine(dir, file);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        internal static GoogleApiException Fail(string service, HttpStatusCode code, string message)
        {
            return new GoogleApiException(service, message)
            {
                HttpStatusCode = code,
                Error = new RequestError { Code = (int)code, Message = message }
            };
        }

        // Google leaves an empty list out of its reply, so the client sees null.
        internal static IList<T> List<T>(IEnumerable<T> items)
        {
            var list = items == null ? null : items.ToList();
            return list == null || list.Count == 0 ? null : list;
        }
    }
}
