/*
 * The scheduler's StatusModel plus a numeric ErrorCode.
 */
namespace Migrator3.Models
{
    public class StatusModel : Migrattion_Scheduler.Models.StatusModel
    {
        public int ErrorCode { get; set; }
    }
}
