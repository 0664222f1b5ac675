using System.Collections.Generic;

namespace Migrattion_Scheduler.Models
{
    /// <summary>
    /// The path list starts empty, so an empty list with IsSuccess set means no folders.
    /// </summary>
    public class FolderPathList:StatusModel
    {
        public FolderPathList()
        {
            FoldersPathInfo = new List<FolderPathInfo>();
        }

        #region Properties

        public List<FolderPathInfo> FoldersPathInfo { get; set; }
        #endregion
    }
}
