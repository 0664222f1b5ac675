/*
 * Plain data naming one action of a controller, with its id and description.
 */
namespace Migrator3.Models
{
    public class ControllerAction
    {
        public int ActionId { get; set; }
        public string ActionName { get; set; }
        public string ActionDescription { get; set; }
        public string ControllerName { get; set; }
    }
}
