/*
 * Exposes the scheduler's GooglePlusAccessToken under the web app's namespace, adding no members.
 */
namespace Migrator3.Models
{
    public class GooglePlusAccessToken : Migrattion_Scheduler.Models.GooglePlusAccessToken
    {

    }
}
