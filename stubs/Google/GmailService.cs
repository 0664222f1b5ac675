// Stands in for Google's Gmail API client (Google.Apis.Gmail.v1): users.getProfile, served from
// <GOOGLE_STUB_ROOT>/<access token>/profile.json.
using System.Net;
using Google.Apis.Stubs;

namespace Google.Apis.Gmail.v1
{
    public class GmailService
    {
        public GmailService() { Users = new UsersResource(); }

        public virtual UsersResource Users { get; private set; }
    }

    public class UsersResource
    {
        internal UsersResource() { }

        /// <summary>
        /// Here userId is ignored, unlike the Gmail client, which puts it in the request path; only
        /// the request's OauthToken picks the account.
        /// </summary>
        public virtual GetProfileRequest GetProfile(string userId) { return new GetProfileRequest(); }

        public class GetProfileRequest
        {
            internal GetProfileRequest() { }

            public virtual string OauthToken { get; set; }

            public Data.Profile Execute()
            {
                string dir = StubStore.Account("gmail", OauthToken, null);
                var profile = StubStore.Read<Data.Profile>(dir, "profile.json");
                if (profile == null)
                    throw StubStore.Fail("gmail", HttpStatusCode.Forbidden, "Request had insufficient authentication scopes.");
                return profile;
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    public class Profile
    {
        [Newtonsoft.Json.JsonProperty("emailAddress")]
        public virtual string EmailAddress { get; set; }
    }
}
