/*
 * Holds a first name and a last name.
 */
namespace Migrator3.Models
{
    public class MailboxVerification
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
