/*
 * Exposes the scheduler's FolderEmailParams under the web app's namespace, adding no members.
 */
namespace Migrator3.Models
{
    public class FolderEmailParams : Migrattion_Scheduler.Models.FolderEmailParams
    {

    }
}
