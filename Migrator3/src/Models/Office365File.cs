/*
 * One source and target address with passwords, validity flags for each side and a notification
 * flag.
 */
namespace Migrator3.Models
{
    public class Office365File
    {
        public string SourceAddress { get; set; }
        public string SourcePassword { get; set; }
        public string TargetAddress { get; set; }
        public string TargetPassword { get; set; }
        public bool IsValidSource { get; set; }
        public bool IsValidTarget { get; set; }
        public bool IsNotification { get; set; }
    }
}
