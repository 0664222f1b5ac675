namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// Folder name with its identifier kept as a string.
    /// </summary>
    public class FolderInfo
    {
        #region Properties

        public string FolderName { get; set; }
        public string FolderId { get; set; }
        #endregion
    }
}
