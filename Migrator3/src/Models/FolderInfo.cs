/*
 * The scheduler's FolderInfo under the web app's namespace, adding nothing.
 */
namespace Migrator3.Models
{
    public class FolderInfo : Migrattion_Scheduler.Models.FolderInfo
    {

    }
}
