/*
 * The scheduler's ErrorLogs type under the web app's namespace, unchanged.
 */
namespace Migrator3.Models
{
    public class ErrorLogs : Migrator_Scheduler.Models.ErrorLogs
    {

    }
}
