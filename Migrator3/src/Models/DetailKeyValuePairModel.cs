/*
 * One string key paired with one string value.
 */
namespace Migrator3.Models
{
    public class DetailKeyValuePairModel
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
