/*
 * The scheduler's FolderEmails under the web app's namespace, adding nothing.
 */
namespace Migrator3.Models
{
    public class FolderEmails : Migrattion_Scheduler.Models.FolderEmails
    {

    }
}
