namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// One failed import with the server response code.
    /// </summary>
    public class EWSEmailException
    {
        #region Properties

        public string ErrorDesc { get; set; }
        public string ResponseCode { get; set; }
        #endregion
    }
}
