/*
 * A state's id, name, description and type text.
 */
namespace Migrator3.Models
{
    public class State
    {
        public int StateId { get; set; }
        public string StateName { get; set; }
        public string StateDescription { get; set; }
        public string StateType { get; set; }
    }
}
