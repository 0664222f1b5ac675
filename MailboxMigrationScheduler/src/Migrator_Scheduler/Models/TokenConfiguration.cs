/*
 * Maps a JSON document's authorization_endpoint and token_endpoint fields onto properties through
 * Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace Migrator_Scheduler.Models
{
    public class TokenConfiguration
    {
        [JsonProperty("authorization_endpoint")]
        public string AuthorizationEndpoint { get; set; }

        [JsonProperty("token_endpoint")]
        public string TokenEndpoint { get; set; }
    }
}
