namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// One failed export with the server response code.
    /// </summary>
    public class ExportEmailError
    {
        public string ErrorDesc { get; set; }
        public string ResponseCode { get; set; }
    }
}
