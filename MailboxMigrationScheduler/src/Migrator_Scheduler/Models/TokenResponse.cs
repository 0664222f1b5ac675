/*
 * Receives access_token and expires_in from token JSON, matched by property name.
 */
using Newtonsoft.Json;

namespace Migrator_Scheduler.Models
{
    public class TokenResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
}
