/*
 * One amount with its date as display text.
 */
namespace Migrator3.Models
{
    public class Stats
    {
        public double Amount { get; set; }
        public string DateText { get; set; }
    }
}
