/*
 * The scheduler's AuditLogs type under the web app's namespace, unchanged.
 */
namespace Migrator3.Models
{
    public class AuditLogs : Migrator_Scheduler.Models.AuditLogs
    {

    }
}
