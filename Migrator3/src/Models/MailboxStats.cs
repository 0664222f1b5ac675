/*
 * The scheduler's MailboxStats under the web app's namespace, adding nothing.
 */
namespace Migrator3.Models
{
    public class MailboxStats : Migrator_Scheduler.Models.MailboxStats
    {

    }
}
