/*
 * Plain data for a named entry with an order value, action name and icon.
 */
namespace Migrator3.Models
{
    public class ConfigSection
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrderBy { get; set; }
        public string ActionName { get; set; }
        public string Icon { get; set; }
    }
}
