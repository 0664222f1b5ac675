/*
 * The scheduler's Record with an added priority text field.
 */
namespace Migrator3.Models
{
    public class EmailsRecords : Migrator_Scheduler.Models.Record
    {
        public string PriorityString { get; set; }
    }
}
