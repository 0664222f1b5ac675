/*
 * One message's subject, sender, id and date, each held as text.
 */
namespace Migrator3.Models
{
    public class MailboxMessage
    {
        public string Subject { get; set; }
        public string From { get; set; }
        public string UId { get; set; }
        public string Date { get; set; }
    }
}
