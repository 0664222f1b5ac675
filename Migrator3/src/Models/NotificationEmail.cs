/*
 * Name, value and text of a notification mail, with a parallel set for an expiry mail.
 */
namespace Migrator3.Models
{
    public class NotificationEmail
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string EmailText { get; set; }
        public string ExpireEmailName { get; set; }
        public string ExpireEmailValue { get; set; }
        public string ExpireEmailText { get; set; }
    }
}
