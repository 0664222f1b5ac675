/*
 * One mailbox address and password, with flags for validity, creation and notification.
 */
namespace Migrator3.Models
{
    public class ExchangeFile
    {
        public string Address { get; set; }
        public string Password { get; set; }
        public bool IsValid { get; set; }
        public bool IsCreation { get; set; }
        public bool IsNotification { get; set; }
    }
}
