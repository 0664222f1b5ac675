namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Raw XML reply; check IsSuccess before reading it.
    /// </summary>
    public class RequestResponse : StatusModel
    {
        #region Properties

        public string XMLResponse { get; set; }
        #endregion
    }
}
