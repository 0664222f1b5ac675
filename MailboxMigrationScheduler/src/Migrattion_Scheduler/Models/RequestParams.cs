namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Raw request body with the endpoint and login it is sent with.
    /// </summary>
    public class RequestParams
    {
        #region Properties
        public string RequestBody { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string EWSUrl { get; set; }
        #endregion
    }
}
