using System;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Token reply fields keep their wire names for deserialization; Created_Time with expires_in
    /// gives expiry.
    /// </summary>
    public class GooglePlusAccessToken
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
        public string token_type { get; set; }
        public DateTime Created_Time { get; set; }

    }
}
