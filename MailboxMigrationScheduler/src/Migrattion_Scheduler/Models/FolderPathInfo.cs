namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Pairs a folder's real path with its path in JSON form.
    /// </summary>
    public class FolderPathInfo
    {
        #region
        public string ActualPath { get; set; }
        public string JsonPath { get; set; }
        #endregion
    }
}
