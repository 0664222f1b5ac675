/*
 * A license's key, activation and license status, type, mailbox figures and dates, all kept as
 * strings, plus an error reason.
 */
namespace Migrator3.Models
{
    public class LicenseDetails
    {
        public string LicenseKey { get; set; }
        public string ActivationStatus { get; set; }
        public string LicenseType { get; set; }
        public string LicenseStatus { get; set; }
        public string MailboxesStatus { get; set; }
        public string ConsumedMailbox { get; set; }
        public string LicenseExpiryDate { get; set; }
        public string SSUPDate { get; set; }
        public string ErrorReason { get; set; }
    }
}
