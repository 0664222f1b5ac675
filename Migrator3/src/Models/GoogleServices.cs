/*
 * One service entry with its id, name, action name, configuration state and OAuth text.
 */
namespace Migrator3.Models
{
    public class GoogleServices
    {
        public int ServiceId { get; set; }
        public string ServiceName { get; set; }
        public string ActionName { get; set; }
        public string ConfigState { get; set; }
        public string ServiceOAuth { get; set; }
    }
}
