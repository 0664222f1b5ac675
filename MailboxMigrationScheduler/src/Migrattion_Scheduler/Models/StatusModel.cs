namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Base for results; check IsSuccess before trusting other fields.
    /// </summary>
    public class StatusModel
    {
        #region Properties

        public bool IsSuccess { get; set; }
        public string ErrorReason { get; set; }
        #endregion
    }
}
