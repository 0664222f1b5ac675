/*
 * A verified flag with a login case string.
 */
namespace Migrator3.Models
{
    public class MailboxLoginCase
    {
        public bool verified { get; set; }
        public string LoginCase { get; set; }
    }
}
