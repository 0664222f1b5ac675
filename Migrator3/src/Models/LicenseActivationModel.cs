/*
 * Holds license activation data: the previous key, status and mailbox figures kept as strings,
 * contact details, and an error reason with a numeric code.
 */
namespace Migrator3.Models
{
    public class LicenseActivationModel
    {
        public string OldLicenseKey { get; set; }
        public string LicenseStatus { get; set; }
        public string MailboxAvaliable { get; set; }
        public string MailboxConsumed { get; set; }
        public string ErrorReason { get; set; }
        public string Company { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNo { get; set; }
        public int ErrorCode { get; set; }
    }
}
